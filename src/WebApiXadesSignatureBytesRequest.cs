using System;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi podatke potrebne za slanje ka HelperServisu
    /// </summary>
    [Serializable]
    public class WebApiXadesSignatureBytesRequest
    {
        public byte[] BytesToBeSigned { get; set; }

        public string SigningCertificateThumbprint { get; set; }   
    }
}
