/*
 * Carries the data about one chosen certificate as plain serializable properties: identifiers,
 * subject and issuer names, validity dates kept as strings, the raw certificate bytes, status
 * fields and a PocetniParametri.SertifikatSaStatusom value.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi sve podatke o odabranom sertifikatu potrebne za slanje iz desktop programa
    /// </summary>
    [Serializable]
    public class WebApiSelectedCertificate
    {
        public int Id { get; set; }
        public string IssuedTo { get; set; }
        public string IssuedBy { get; set; }
        public string NotBefore { get; set; }
        public string NotAfter { get; set; }
        public byte[] RawData { get; set; }
        public int IdStatusa { get; set; }
        
        public string  BrojStatusa { get; set; }

        public PocetniParametri.SertifikatSaStatusom sertifikatSaStat { get; set; }

    }
}
