using System;
using Newtonsoft.Json;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi sve podatke o kojima se vodi evidencija o potpisivanju jednog fajla sa sistemske aplikacije koja
    /// koristi ovaj task za potpisivanje (ukljucujuci objekat za potpis)
    /// </summary>
    [Serializable]
    public class WebApiSignRequest
    {      
        /// <summary>
        /// A MemoryStream has no JSON form of its own, so MemoryStreamJsonConverter decides how the
        /// file bytes are written and read.
        /// </summary>
        [JsonConverter(typeof(MemoryStreamJsonConverter))]
        public System.IO.MemoryStream SigningFileStream { get; set; }

        /// <summary>
        /// Names the certificate to sign with by its thumbprint. The certificate itself is not
        /// sent.
        /// </summary>
        public string SigningCertificateThumbprint { get; set; }

        public string Location { get; set; }

        public string ContactInfo { get; set; }

        public string Reason { get; set; }

        public byte[] FieldImage { get; set; }

        /// <summary>
        /// TimeServers and TimeStampServers are single strings, so any list of servers has to be
        /// packed into one value.
        /// </summary>
        public string TimeServers { get; set; }

        public Boolean IsPdfSignatureVisual { get; set; }

        public Boolean IncludeTimestamp { get; set; }

        public string TimeStampServers { get; set; }

        public int DocumentClassId { get; set; }

        public int DocumentId { get; set; }

        public bool MultiSign { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// Carries XML to sign as text, alongside the file stream used for other documents.
        /// </summary>
        public string XmlContent { get; set; }

        public bool ReturnDoc { get; set; }

        /// <summary>
        /// Page and the coordinates are nullable, so leaving them out sends null instead of 0.
        /// </summary>
        public int? Page { get; set; }

        public int? XCoordinate { get; set; }

        public int? YCoordinate { get; set; }
    }
}
