using System;
using System.Xml;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Sadrzi Xml dokument sa podpisom, bajtove koji se potpisuju, kao i success flag za Xades potpisivanje
    /// </summary>
    [Serializable]
    public class WebApiXadesStartResponse
    {       
        /// <summary>
        /// When SuccessfulXadesStart is false this document may be missing, so check the flag
        /// before using it.
        /// </summary>
        public XmlDocument XmlFileWithSignatureInProgress { get; set; }

        public byte[] BytesToBeSigned { get; set; }

        /// <summary>
        /// Serializable field.
        /// Indicates whether Xades start is successful.
        /// True  - xades start is successful,
        /// False - xades start is not successful (Xml document will be missing).
        /// </summary>
        public bool SuccessfulXadesStart { get; set; }

        /// <summary>
        /// ErrorDescription and AdditionalInfo are free-text details that go with a failed or
        /// unusual result.
        /// </summary>
        public string ErrorDescription { get; set; }

        public string AdditionalInfo { get; set; }

        public string XMLPotpisFajlPath { get; set; }

        /// <summary>
        /// IsSigningSuccessful, SigningStatus and ExitCode are separate from SuccessfulXadesStart,
        /// which covers only the start step.
        /// </summary>
        public bool IsSigningSuccessful { get; set; }

        public string SigningStatus { get; set; }

        public int ExitCode { get; set; }
    }
}
