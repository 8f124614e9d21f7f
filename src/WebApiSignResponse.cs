using System;
using Newtonsoft.Json;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi sve podatke o kojima se vodi evidencija o potpisivanju jednog fajla sa senke instance aplikacije (ukljucujuci objekat za potpis)
    /// </summary>
    [Serializable]
    public class WebApiSignResponse
    {
        /// <summary>
        /// Uses the same converter as the request, so the signed file bytes are serialized the same
        /// way in both directions.
        /// </summary>
        [JsonConverter(typeof(MemoryStreamJsonConverter))]
        public System.IO.MemoryStream SignedFileStream { get; set; }

        /// <summary>
        /// Carries the signed XML as text, for requests that sent XmlContent.
        /// </summary>
        public string SignedXmlContent { get; set; }
    }
}
