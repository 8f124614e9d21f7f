/*
 * Creates and checks XAdES-EPES style XML signatures. Signing fills a fixed ds:Signature template
 * with a signed KeyInfo holding the signer certificate, a ds:Object with
 * QualifyingProperties/SignedProperties, and file, content or countersignature references. The
 * SignatureValue is then produced either locally with the certificate's RSA private key (Potpisi),
 * or in two steps: PotpisiWebStart returns the canonical SignedInfo bytes for an outside signer
 * and PotpisiWebEnd inserts the returned value. An optional timestamp token over the canonical
 * SignatureValue element can be placed under UnsignedProperties. For checking, LoadXML parses one
 * signature and calls IsEPES to collect its certificates; Verify or ValidateXades then test the
 * signature value, the SigningCertificate digest and the timestamp imprint. State passes through
 * instance fields and the global PocetniParametri.HashAlgoritam, which picks the template and
 * which checking overwrites from the signer certificate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp;
using static Torvalix.Nordalio.ElektronskiPotpisStandardModul.SignaturePolicy;
using static Torvalix.Nordalio.ElektronskiPotpisStandardModul.PocetniParametri;
using static Torvalix.Nordalio.ElektronskiPotpisStandardModul.SigningFunctions;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// One instance holds the state of one signature. Callers set SignerCertSaStatusom, param,
    /// Commitment and the reference lists before a signing method, because those methods read them
    /// but never set them. For checking, LoadXML must run first: it sets SignatureID, SignedXML,
    /// QualifyingProperties and, through IsEPES, KolekcijaSertifikata, and Verify and ValidateXades
    /// read all of these.
    /// </summary>
    public class XAdES_EPES
    {
        // EPES
        public SignaturePolicy PolisaPotpisa = new SignaturePolicy();
        // Polisa sa EPES komandama po kojoj ce se vrsiti potpisivanje
        //------------------------------
        // EPES atributi
        public StatusPotpisa StatusPotpisa = new StatusPotpisa();
        /// <summary>
        /// Written by OdrediKonacanStatusPotpisa with one of the entries of
        /// Statusi.collKonacniStatusiPotpisa.
        /// </summary>
        public KonacanStatusPotpisa KonacanStatusPotpisa = new KonacanStatusPotpisa();
        /// <summary>
        /// When Id is non-empty at signing time, DodajObjekatElement writes a
        /// CommitmentTypeIndication with that Id as Identifier. LoadXML fills Id and Opis back from
        /// a parsed signature.
        /// </summary>
        public SignaturePolicy.structCommitment Commitment;
        /// <summary>
        /// Its cert must be set before any signing method runs. It is embedded in KeyInfo, hashed
        /// into SigningCertificateV2, and in Potpisi its private key produces the signature. During
        /// checking, Verify and ValidateXades replace cert with the embedded certificate that
        /// verifies the signature.
        /// </summary>
        public PocetniParametri.SertifikatSaStatusom SignerCertSaStatusom;
        /// <summary>
        /// Each item's Item must be a Referenca. Potpisi and PotpisiWebStart pass Path, URI and
        /// HASH to DodajFileReferencu. PotpisiWebStartXml uses only HASH, for an empty-URI content
        /// reference.
        /// </summary>
        public List<AllCollections> FileReferences; // Promenljiva u koju se smestaju fajl reference - Appendix B - XAdES-EPES
        /// <summary>
        /// Each Referenca.URI must equal the Id of a SignatureValue already present in the
        /// SignaturesDocument passed to the signing method. An Id that is not found aborts the
        /// signing.
        /// </summary>
        public List<AllCollections> CounterReferences; // Promenljiva u koju se smestaju reference na Spoljni Potpis - Appendix B - XAdES-EPES
        /// <summary>
        /// Taken by LoadXML from the parsed SigningTime of the signature being checked.
        /// </summary>
        public DateTime DatumPotpisaLokal;
        /// <summary>
        /// Filled from the subject of the certificate that verifies the signature. It is set to
        /// empty when SubjectNameFromCert fails.
        /// </summary>
        public string ImePotpisnika;
        public string signedFilePath;
        /// <summary>
        /// A signing method sets it to "Signature" plus BrPotpisa; LoadXML sets it from the parsed
        /// Id. Verify and ValidateXades pick the ds:Signature whose Id attribute equals this value.
        /// </summary>
        public string SignatureID;
        /// <summary>
        /// Set to "KeyInfo" plus BrPotpisa at signing, or to the parsed KeyInfo Id by LoadXML.
        /// IsEPES requires a SignedInfo reference whose URI is "#" plus this value.
        /// </summary>
        public string KeyInfoID;
        /// <summary>
        /// At signing the same value is written as the SignedProperties Id and used in the
        /// reference URI, so the two always agree. When checking, IsEPES reads it back from the
        /// parsed element.
        /// </summary>
        public string SignedPropertiesID;
        /// <summary>
        /// The Id written on SignatureValue. PotpisiWebEnd falls back to the element's existing Id
        /// when this field is null, which is the case on an instance that did not run a start
        /// method.
        /// </summary>
        public string SignatureValueID;
        /// <summary>
        /// Items hold X509Certificate2 objects that IsEPES decodes from every X509Certificate
        /// inside KeyInfo, in document order. When there is exactly one, the checking methods take
        /// it as the signer before any check.
        /// </summary>
        public List<AllCollections> KolekcijaSertifikata;
        /// <summary>
        /// Raw signature bytes last produced by DodajSignatureValue or received by
        /// PotpisiWebEnd/PotpisiWebEndXml. The timestamp requests in this class are computed over
        /// the canonical SignatureValue element, not over these bytes.
        /// </summary>
        public byte[] signatureBytesForTimeStamping;
        /// <summary>
        /// Every signing entry point overwrites it from its own parameter, so the latest call
        /// decides.
        /// </summary>
        public bool includeTimestamp;
        public bool VremeIsteklo;
        public bool PotpisujeDokument;
        private bool signatureCryptoValid;
        /// <summary>
        /// Set by Verify from CheckSignature(cert, true), which checks the signature value alone.
        /// Verify clears it again when no certificate in KolekcijaSertifikata verifies the
        /// signature.
        /// </summary>
        public bool SignatureCryptoValid
        {
            get { return signatureCryptoValid; }
            set { signatureCryptoValid = value; }
        }
        private bool signatureCryptoValidWithCertValidation;
        /// <summary>
        /// Set by Verify from CheckSignature(cert, false), which also builds and checks the
        /// certificate chain. It can therefore be false while SignatureCryptoValid is true.
        /// </summary>
        public bool SignatureCryptoValidWithCertValidation
        {
            get { return signatureCryptoValidWithCertValidation; }
            set { signatureCryptoValidWithCertValidation = value; }
        }

        private bool certificateValid;
        /// <summary>
        /// Verify sets it true only when the first SigningCertificate digest matches the signer
        /// certificate. A signature with no SigningCertificate leaves it false.
        /// </summary>
        public bool CertificateValid
        {
            get { return certificateValid; }
            set { certificateValid = value; }
        }
        private bool timeStampValid;
        /// <summary>
        /// True only when an EncapsulatedTimeStamp exists and its message imprint equals the
        /// SHA-512 digest that Verify recomputes. A signature without a timestamp leaves it false.
        /// </summary>
        public bool TimeStampValid
        {
            get { return timeStampValid; }
            set { timeStampValid = value; }
        }
        private bool validationSuccessful;
        /// <summary>
        /// Means that Verify reached its end without an exception, not that the signature is good.
        /// The early return on a SigningCertificate digest mismatch leaves it unchanged.
        /// </summary>
        public bool ValidationSuccessful
        {
            get { return validationSuccessful; }
            set { validationSuccessful = value; }
        }
        private string greska;
        /// <summary>
        /// Message of the exception that stopped Verify; GreskaStackTrace holds the matching stack
        /// trace.
        /// </summary>
        public string Greska
        {
            get { return greska; }
            set { greska = value; }
        }
        private string greskaStackTrace;
        public string GreskaStackTrace
        {
            get { return greskaStackTrace; }
            set { greskaStackTrace = value; }
        }
        private DateTime timestampDateTime;
        /// <summary>
        /// Time read from the timestamp token by Verify. It is recorded whether or not the imprint
        /// matched.
        /// </summary>
        public DateTime TimestampDateTime
        {
            get { return timestampDateTime; }
            set { timestampDateTime = value; }
        }
        private TimeStamp.TsaId timestampTsaId;
        /// <summary>
        /// TSA identity read from the same token in the same step as TimestampDateTime.
        /// </summary>
        public TimeStamp.TsaId TimestampTsaId
        {
            get { return timestampTsaId; }
            set { timestampTsaId = value; }
        }
        private int finalSignatureStatus;
        /// <summary>
        /// The four Final*Status fields receive plain numeric codes at the end of Verify. Each
        /// keeps its previous value when Verify returns early or throws.
        /// </summary>
        public int FinalSignatureStatus
        {
            get { return finalSignatureStatus; }
            set { finalSignatureStatus = value; }
        }
        private int finalCertificateStatus;
        public int FinalCertificateStatus
        {
            get { return finalCertificateStatus; }
            set { finalCertificateStatus = value; }
        }
        private int finalTimeStampStatus;
        public int FinalTimeStampStatus
        {
            get { return finalTimeStampStatus; }
            set { finalTimeStampStatus = value; }
        }
        private int finalValidationStatus;
        public int FinalValidationStatus
        {
            get { return finalValidationStatus; }
            set { finalValidationStatus = value; }
        }

        //RSA atributi
        public XmlElement SignatureElement;
        /// <summary>
        /// Loaded by LoadXML and read by IsEPES for the SignedInfo references and KeyInfo. Verify
        /// and ValidateXades declare locals with the same name and leave this field alone.
        /// </summary>
        public SignedXml SignedXML;
        /// <summary>
        /// Parsed model built by LoadXML. Verify and ValidateXades walk its SignedProperties and
        /// UnsignedProperties chains, so LoadXML must have succeeded before they run.
        /// </summary>
        public QualifyingProperties QualifyingProperties;
        /// <summary>
        /// Its HashAlgoritam drives every digest and the RSA signing in this class, while the
        /// template's SignatureMethod follows PocetniParametri.HashAlgoritam. Both must name the
        /// same algorithm, or the declared method will not match how the value was made.
        /// </summary>
        public SigningParameters param = new SigningParameters();
        /// <summary>
        /// Set to a 36000 ms interval and run only while rsa.SignHash executes in
        /// TORVALIXSignatureBytes. It is stopped in that method's finally block.
        /// </summary>
        public System.Timers.Timer timer = new System.Timers.Timer();
        /// <summary>
        /// Maps the global PocetniParametri.HashAlgoritam to an RSA signature-method URI. Only
        /// three enum values are recognised; any other value yields the placeholder text instead of
        /// a URI.
        /// </summary>
        public string SmA
        {
            get
            {
                if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA1)
                { 
                    return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA256)
                {
                    return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";

                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA512)
                {
                    return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";

                }
                else
                {
                    return "toBeImplemented";
                }
            }
        }

        /// <summary>
        /// Returns a fixed integer for the global hash algorithm. SHA3512 shares the SHA512 value,
        /// and unmatched algorithms get the same value as SHA1.
        /// </summary>
        public int CALG_SHA
        {
            get
            {
                if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA1)
                {
                    return 32772;
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA256)
                {
                    return 32780;
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA3512 || PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA512)
                {
                    return 32782;
                }
                else
                {
                    return 32772;
                }
            }
        }

        /// <summary>
        /// Skeleton ds:Signature with an empty SignedInfo and an empty SignatureValue. SignedInfo
        /// holds only inclusive C14N and the SignatureMethod chosen from
        /// PocetniParametri.HashAlgoritam. Potpisi and PotpisiWebStart load it and add KeyInfo, the
        /// references and the Object. Unmatched algorithms fall back to the rsa-sha1 method.
        /// </summary>
        public string XMLTemplateRSASHA
        {
            get
            {
                if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA1)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA256)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";

                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA384)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha384\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA3512)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha3512\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";

                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA512)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha512\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";

                }
                else
                {
                    //default SHA1
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";

                }
            }
        }

        /// <summary>
        /// Same skeleton, but it declares exclusive C14N and is used by PotpisiWebStartXml. A
        /// verifier canonicalizes SignedInfo with whatever method this element names, so the bytes
        /// to sign must come from GetBytesToBeSigned_Exc.
        /// </summary>
        public string XMLTemplateRSASHA_Exc
        {
            get
            {
                if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA1)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA256)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha256\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA384)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha384\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA3512)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha3512\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else if (PocetniParametri.HashAlgoritam == EnumAlgoritam.SHA512)
                {
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2001/04/xmldsig-more#rsa-sha512\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
                else
                {
                    //default SHA1
                    return "<ds:Signature xmlns:ds=\"http://www.w3.org/2000/09/xmldsig#\">" +
                         "<ds:SignedInfo>" +
                         "<ds:CanonicalizationMethod Algorithm=\"http://www.w3.org/2001/10/xml-exc-c14n#\" />" +
                         "<ds:SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" />" +
                         "</ds:SignedInfo>" +
                         "<ds:SignatureValue></ds:SignatureValue>" +
                     "</ds:Signature>";
                }
            }
        }

        /// <summary>
        /// Result object that Potpisi returns; DodajSignatureValue and TORVALIXSignatureBytes also
        /// write to it. Because it is a field, its text persists across calls until Potpisi resets
        /// it. Unqualified opResponse means this field; SigningFunctions.opResponse is a separate
        /// shared object that collects the progress trail.
        /// </summary>
        SigningResponse opResponse = new SigningResponse();

        /// <summary>
        /// Statuses are stored by position, so enum value N selects element N-1; value 1 gives
        /// index 0. A value outside the collection throws ArgumentOutOfRangeException, which is
        /// rethrown. OpisGreske is written onto the selected entry afterwards.
        /// </summary>
        public bool PostaviStatusPotpisa(Statusi.enumStatusPotpisa BrojStatusa, string OpisGreske)
        {
            bool bOK = false;
            try
            {
                StatusPotpisa = Statusi.collStatusiPotpisa[(int)BrojStatusa - 1];
                StatusPotpisa.OpisGreske = OpisGreske;
                bOK = true;
            }
            catch (Exception e)
            {
                throw e;
            }
            return bOK;
        }

        #region "JSON metode"
        /// <summary>
        /// Payload of FileReferences and CounterReferences items. URI names the target: a file name
        /// or the Id of an earlier SignatureValue. Path locates the file for DodajFileReferencu.
        /// HASH carries a digest supplied by the caller.
        /// </summary>
        public struct Referenca
        {
            public string URI;
            public string Path;
            public string HASH;
        }



        /// <summary>
        /// Pads to a multiple of four with "====".Substring(length % 4), then maps the URL-safe
        /// characters back. For example, "-_8" (length 3) gets "=", becomes "+/8=" and decodes to
        /// bytes FB FF. A length of 1 mod 4 gets "===", which Convert.FromBase64String rejects with
        /// a FormatException.
        /// </summary>
        private static byte[] FromBase64Url(string base64Url)
        {
            string padded = base64Url.Length % 4 == 0
                ? base64Url : base64Url + "====".Substring(base64Url.Length % 4);
            string base64 = padded.Replace("_", "/")
                                    .Replace("-", "+");
            return Convert.FromBase64String(base64);
        }

        /// <summary>
        /// Produces standard Base64, cuts it at the first '=' and swaps '+' and '/' for '-' and
        /// '_'. Bytes FB FF encode to "+/8=" and end as "-_8".
        /// </summary>
        private static string Base64UrlEncode(byte[] input)
        {
            var output = Convert.ToBase64String(input);
            output = output.Split('=')[0]; // Remove any trailing '='s
            output = output.Replace('+', '-'); // 62nd char of encoding
            output = output.Replace('/', '_'); // 63rd char of encoding
            return output;
        }

        /// <summary>
        /// Reverses Base64UrlEncode: the switch restores the padding from the length, so "-_8"
        /// becomes "+/8=" again. A length of 1 mod 4 gets three pad characters, and the standard
        /// decoder then throws a FormatException.
        /// </summary>
        private static byte[] Base64UrlDecode(string input)
        {
            var output = input;
            output = output.Replace('-', '+'); // 62nd char of encoding
            output = output.Replace('_', '/'); // 63rd char of encoding
            switch (output.Length % 4) // Pad with trailing '='s
            {
                case 0: break; // No pad chars in this case
                case 1: output += "==="; break; // Three pad chars
                case 2: output += "=="; break; // Two pad chars
                case 3: output += "="; break; // One pad char
                default: throw new Exception("Illegal base64url string!");
            }
            return Convert.FromBase64String(output); // Standard base64 decoder
        }
        #endregion

        /// <summary>
        /// Builds and signs a whole signature in one call and appends a copy to
        /// SignaturesDocument's root. Order matters. The Ids must exist before DodajObjekatElement
        /// writes Target. Every reference must be in SignedInfo before DodajSignatureValue
        /// canonicalizes it. SignatureValue must carry its Id before the timestamp hash, which
        /// includes that attribute. Failed steps return with IsSigningSuccessful false; exceptions
        /// are logged and rethrown.
        /// </summary>
        public SigningResponse Potpisi(string BrPotpisa, ref XmlDocument SignaturesDocument, DateTime VremePotpisaUTC, bool includeTimestamp, string TSA)
        {
            // Progress notes go to the shared SigningFunctions.opResponse. The status fields reset
            // below belong to this instance's opResponse, which is the object returned.
            SigningFunctions.opResponse.AdditionalInfo = "Usli smo u XAdES-EPES Potpisi metodu. ";
            opResponse.SigningStatus = "Not Successful";
            opResponse.ErrorCode = "";
            opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
            opResponse.IsSigningSuccessful = false;
            opResponse.ErrorDescription = "";

            this.includeTimestamp = includeTimestamp;

            try
            {
                SigningFunctions.opResponse.AdditionalInfo += " *** Dodavanje osnovnih XML elemenata ";
                XmlDocument XMLtoTransform = new XmlDocument();
                // The template, and with it the declared SignatureMethod, is chosen from
                // PocetniParametri.HashAlgoritam at this moment, so that setting must be final
                // before the call.
                XMLtoTransform.LoadXml(XMLTemplateRSASHA);

                XmlElement SignatureElement = null;
                XmlNode SignedInfoNode = null;
                XmlNode SignatureValueNode = null;
                XmlElement KeyInfoElement = null;
                XmlElement X509DataElement = null;
                XmlElement X509CertificateElement = null;

                // FirstChild is the ds:Signature element, because the template string starts
                // directly with it.
                SignatureElement = (XmlElement)XMLtoTransform.FirstChild;
                // All four Ids derive from BrPotpisa; for example, "3" gives Signature3, KeyInfo3,
                // SignatureValue3 and SignedProperties3. Each signature placed in the same
                // document needs its own BrPotpisa for these Ids to stay distinct.
                SignatureID = "Signature" + BrPotpisa;
                KeyInfoID = "KeyInfo" + BrPotpisa;
                SignatureValueID = "SignatureValue" + BrPotpisa;
                SignedPropertiesID = "SignedProperties" + BrPotpisa;


                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureID, ref SignatureElement, XMLtoTransform))
                {
                    opResponse.ErrorDescription = opResponse.ErrorDescription + "Greska u DodajAzurirajAtrribute";
                    return opResponse;
                }
                if (!XMLOperations.NadjiNode("SignedInfo", SignatureElement, ref SignedInfoNode))
                {
                    opResponse.ErrorDescription = opResponse.ErrorDescription + "Greska u NadjiNode - SignedInfo";
                    return opResponse;
                }
                // NadjiNode can report success and still find nothing, so the null result is
                // checked separately.
                if (SignedInfoNode == null)
                {
                    opResponse.ErrorDescription = opResponse.ErrorDescription + PocetniParametri.TXTPoruke[486];
                    return opResponse;
                }
                // KeyInfo gets its own Id so that SignedInfo can reference it. IsEPES later
                // rejects signatures that lack a reference to "#" plus KeyInfoID.
                if (!XMLOperations.DodajNode("ds:KeyInfo", ref SignatureElement, ref KeyInfoElement, XMLtoTransform, SignatureElement.NamespaceURI))
                {
                    opResponse.ErrorDescription += "Greska u DodajNode - ds:KeyInfo";
                    return opResponse;
                }
                if (!XMLOperations.DodajAzurirajAtrribute("Id", KeyInfoID, ref KeyInfoElement, XMLtoTransform))
                {
                    opResponse.ErrorDescription += "Greska u DodajNode - Id";
                    return opResponse;
                }
                if (!XMLOperations.DodajNode("ds:X509Data", ref KeyInfoElement, ref X509DataElement, XMLtoTransform, KeyInfoElement.NamespaceURI))
                {
                    opResponse.ErrorDescription += "Greska u DodajNode - ds:X509Data";
                    return opResponse;
                }
                if (!XMLOperations.DodajNode("ds:X509Certificate", ref X509DataElement, ref X509CertificateElement, XMLtoTransform, X509DataElement.NamespaceURI))
                {
                    opResponse.ErrorDescription += "Greska u DodajNode - ds:X509Certificate";
                    return opResponse;
                }
                // The signer certificate is embedded as Base64 of its DER bytes (RawData). IsEPES
                // decodes it back into KolekcijaSertifikata when checking.
                X509CertificateElement.InnerText = Convert.ToBase64String(SignerCertSaStatusom.cert.RawData);
                var SignedInfoElement = (XmlElement)SignedInfoNode;
                SigningFunctions.opResponse.AdditionalInfo += " *** Dodajemo XML referencu ";
                // KeyInfo is complete at this point, so the digest taken for this reference covers
                // the embedded certificate. The reference type is left empty.
                if (!XMLOperations.DodajXMLReferencu(KeyInfoElement, "#" + KeyInfoID, ref SignedInfoElement, XMLtoTransform, "", param.HashAlgoritam))
                {
                    opResponse.ErrorDescription += "Greska u DodajXMLReferencu na KeyInfoElement";
                    return opResponse;
                }
                // DodajObjekatElement creates the Object with SignedProperties. It has to run
                // before the next reference, which points at SignedProperties.
                if (!DodajObjekatElement(ref SignatureElement, XMLtoTransform, VremePotpisaUTC))
                {
                    opResponse.ErrorDescription += "Greska u DodajObjekatElement";
                    return opResponse;
                }

                // Looked up by local name in the XAdES 1.3.2 namespace; index 0 is the element
                // DodajObjekatElement just created.
                XmlElement SignedPropertiesElement = (XmlElement)SignatureElement.GetElementsByTagName("SignedProperties", "http://uri.etsi.org/01903/v1.3.2#")[0];
                // The SignedProperties type on this reference is what IsEPES looks for, together
                // with the URI "#" plus SignedPropertiesID.
                if (!XMLOperations.DodajXMLReferencu(SignedPropertiesElement, "#" + SignedPropertiesID, ref SignedInfoElement, XMLtoTransform, "http://uri.etsi.org/01903#SignedProperties", param.HashAlgoritam))
                {
                    opResponse.ErrorDescription += "Greska u DodajXMLReferencu na SignedProperties";
                    return opResponse;
                }
                SigningFunctions.opResponse.AdditionalInfo += " *** Dodajemo fajl referencu ";
                SigningFunctions.opResponse.AdditionalInfo += " *** Ukupno FileReferences: " + (FileReferences != null ? FileReferences.Count : 0).ToString();
                if (FileReferences != null)
                {
                    foreach (var item in FileReferences)
                    {
                        Referenca refer = (Referenca)item.Item;
                        // The URI written is "file:.\\" plus refer.URI, a path relative to the
                        // working directory; for example, "doc.pdf" becomes "file:.\\doc.pdf".
                        // Path and the precomputed HASH are passed alongside. One failing
                        // reference stops the whole signing.
                        if (!XMLOperations.DodajFileReferencu(refer.Path, "file:.\\" + refer.URI, ref SignedInfoElement, XMLtoTransform, refer.HASH, param.HashAlgoritam))
                        {
                            opResponse.ErrorDescription += "Greska u DodajFileReferencu";
                            return opResponse;
                        }
                    }
                }
                SigningFunctions.opResponse.AdditionalInfo += "Uspesno smo dodali FileReference.";
                // Countersigning: each listed Id is looked up as a SignatureValue in the existing
                // SignaturesDocument and referenced with the CountersignedSignature type, so this
                // signature also covers that earlier value.
                if (CounterReferences != null)
                {
                    SigningFunctions.opResponse.AdditionalInfo += "Usli smo u deo za CounterReferences.";
                    XmlElement SpoljniSignatureValueElement = null;
                    foreach (var itm in CounterReferences)
                    {
                        Referenca refer = (Referenca)itm.Item;
                        // A false return from the lookup ends the call without adding error text.
                        // A lookup that succeeds but finds nothing goes to the else branch below.
                        if (!XMLOperations.VratiElementPoIdiju(SignaturesDocument, "SignatureValue", "http://www.w3.org/2000/09/xmldsig#", refer.URI, ref SpoljniSignatureValueElement))
                        {
                            return opResponse;
                        }
                        if (SpoljniSignatureValueElement != null)
                        {
                            if (!XMLOperations.DodajXMLReferencu(SpoljniSignatureValueElement, "#" + refer.URI, ref SignedInfoElement, XMLtoTransform, "http://uri.etsi.org/01903#CountersignedSignature", param.HashAlgoritam))
                            {
                                opResponse.ErrorDescription += "Greska u DodajXMLReferencu na SpoljniSignatureValueElement";
                                return opResponse;
                            }
                        }
                        else
                        {
                            opResponse.ErrorDescription += PocetniParametri.TXTPoruke[626] + " <SignatureValue>" + PocetniParametri.TXTPoruke[625] + refer.URI;
                            return opResponse;
                        }
                    }
                }

                opResponse.AdditionalInfo += "Trazimo Node SignatureValue.";
                // Both templates contain SignatureValue, so the checks below fail only if a
                // template is edited.
                if (!XMLOperations.NadjiNode("SignatureValue", SignatureElement, ref SignatureValueNode))
                {
                    opResponse.ErrorDescription += "Greska NadjiNode - SignatureValue";
                    return opResponse;
                }
                if (SignatureValueNode == null)
                {
                    SigningFunctions.opResponse.AdditionalInfo += "Nismo pronasli Node SignatureValue.";
                    opResponse.ErrorDescription += "Nismo pronasli Node SignatureValue.";
                    return opResponse;
                }
                XmlElement SignatureValueElement = (XmlElement)SignatureValueNode;
                SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode DodajSignatureValue ";
                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureValueID, ref SignatureValueElement, XMLtoTransform))
                {
                    opResponse.ErrorDescription += "Greska DodajAzurirajAtrribute - Id";
                    return opResponse;
                }
                SigningFunctions.opResponse.AdditionalInfo += "Red pre poziva DodajSignatureValue.";
                try
                {
                    // Signs the canonical SignedInfo. Any reference added after this point would
                    // not be covered by the signature value.
                    if (!DodajSignatureValue(SignerCertSaStatusom.cert, ref SignedInfoElement, ref SignatureValueElement))
                    {
                        opResponse.ErrorDescription = opResponse.ErrorDescription + "Greska DodajSignatureValue - SignerCertSaStatusom.cert" + Environment.NewLine;
                        opResponse.IsSigningSuccessful = false;
                        return opResponse;
                    }
                }
                catch (Exception ex)
                {

                    SigningFunctions.opResponse.AdditionalInfo += "Greska pri pozivu DodajSignatureValue: " + ex.Message.ToString();
                    opResponse.ErrorDescription = opResponse.ErrorDescription + "Greska pri pozivu DodajSignatureValue: " + ex.Message.ToString();
                    throw ex;
                }

                XmlElement EncapsulatedTimeStampElement = default;
                XmlElement UnsignedSignaturePropertiesElement = default;
                XmlNode QualifyingPropertiesNodeSig = default;
                XmlNode ObjectNodeSig = default;
                XmlElement UnsignedPropertiesElement = default;
                XmlElement QualifyingPropertiesElement = default;
                // The unsigned properties sit outside SignedProperties and are not referenced from
                // SignedInfo, so adding them after signing does not change what was signed.
                if (this.includeTimestamp)
                {
                    // Object and QualifyingProperties were created by DodajObjekatElement earlier
                    // in this same call, which is why these lookups are expected to succeed.
                    XMLOperations.NadjiNode("Object", SignatureElement, ref ObjectNodeSig);
                    XMLOperations.NadjiNode("QualifyingProperties", (XmlElement)ObjectNodeSig, ref QualifyingPropertiesNodeSig);
                    QualifyingPropertiesElement = (XmlElement)QualifyingPropertiesNodeSig;
                    if (!XMLOperations.DodajNode("UnsignedProperties", ref QualifyingPropertiesElement, ref UnsignedPropertiesElement, XMLtoTransform, QualifyingPropertiesElement.NamespaceURI))
                    {
                        opResponse.ErrorDescription = "Greska DodajNodee - UnsignedProperties";
                        return opResponse;
                    }
                    if (!XMLOperations.DodajNode("UnsignedSignatureProperties", ref UnsignedPropertiesElement, ref UnsignedSignaturePropertiesElement, XMLtoTransform, UnsignedPropertiesElement.NamespaceURI))
                    {
                        opResponse.ErrorDescription = "Greska DodajNode - UnsignedSignatureProperties";
                        return opResponse;
                    }
                    XmlElement SignatureTimeStampElement = null;
                    XmlElement Canonicalization = null;
                    if (!XMLOperations.DodajNode("SignatureTimeStamp", ref UnsignedSignaturePropertiesElement, ref SignatureTimeStampElement, XMLtoTransform, UnsignedSignaturePropertiesElement.NamespaceURI))
                    {
                        opResponse.ErrorDescription = "Greska DodajNode - SignatureTimeStamp";
                        return opResponse;
                    }
                    // Names the canonicalization for the time-stamped input. Verify recomputes
                    // that input with the same OSAC14NTransformBytes call, so the two sides must
                    // stay identical.
                    if (!XMLOperations.DodajNode("ds:CanonicalizationMethod", ref SignatureTimeStampElement, ref Canonicalization, XMLtoTransform, "http://www.w3.org/2000/09/xmldsig#"))
                    {
                        opResponse.ErrorDescription = "Greska DodajNode - ds:CanonicalizationMethod";
                        return opResponse;
                    }
                    if (!XMLOperations.DodajAzurirajAtrribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315", ref Canonicalization, XMLtoTransform))
                    {
                        opResponse.ErrorDescription = "Greska DodajNode - Algorithm";
                        return opResponse;
                    }
                    if (!XMLOperations.DodajNode("EncapsulatedTimeStamp", ref SignatureTimeStampElement, ref EncapsulatedTimeStampElement, XMLtoTransform, UnsignedSignaturePropertiesElement.NamespaceURI))
                    {
                        opResponse.ErrorDescription = "Greska DodajNode - EncapsulatedTimeStamp";
                        return opResponse;
                    }

                    byte[] nonce = null;
                    byte[] hashedBytes = null;
                    byte[] TransformedBytes = null;
                    // The SignatureValue element is copied into its own document and canonicalized
                    // alone. Both its Id attribute and its Base64 text are part of the bytes.
                    var SignatureValueDocument = new XmlDocument();
                    SignatureValueDocument.LoadXml(SignatureValueElement.OuterXml);
                    if (!Razno.OSAC14NTransformBytes(SignatureValueDocument, ref TransformedBytes))
                    {
                        opResponse.ErrorDescription = "Greska Razno.OSAC14NTransformBytes";
                        return opResponse;
                    }
                    using (var inputStream = new MemoryStream(TransformedBytes))
                    {
                        // The imprint is always SHA-512 here, whatever param.HashAlgoritam is, and
                        // Verify compares against a SHA-512 digest of the same input.
                        hashedBytes = TimeStamp.DigestUtils.ComputeDigest(inputStream, TimeStamp.Oid.SHA512);
                    }
                    // The request carries the SHA-512 digest and no nonce, since nonce is still
                    // null.
                    var req = new TimeStamp.Request(hashedBytes, TimeStamp.Oid.SHA512, nonce, null, false, 1);

                    // TSA is the authority address. Any exception from this call reaches the outer
                    // catch, which logs it and rethrows.
                    TimeStampToken timestampToken = TimeStampClient.RequestTimeStampToken(TSA, req, null);
                    // The encoded token is stored as Base64 in EncapsulatedTimeStamp, where Verify
                    // reads it back.
                    EncapsulatedTimeStampElement.InnerText = Convert.ToBase64String(timestampToken.timeStampToken.GetEncoded());
                }

                SigningFunctions.opResponse.AdditionalInfo += "Dodajemo <Signature> u <Signatures>.";
                this.SignatureElement = SignatureElement;
                // ImportNode with deep set to true copies the finished signature into
                // SignaturesDocument. The field keeps the element from the working document.
                SignaturesDocument.DocumentElement.AppendChild(SignaturesDocument.ImportNode(this.SignatureElement, true));
                SigningFunctions.opResponse.AdditionalInfo += "Uspesno zavrsavamo metodu Potpisi.";
                opResponse.IsSigningSuccessful = true;
                opResponse.SigningStatus = "Successful";
                return opResponse;
            }
            catch (Exception ex)
            {
                SigningFunctions.opResponse.AdditionalInfo = SigningFunctions.opResponse.AdditionalInfo + " *** Doslo je do greske u metodi NoviPotpis.Potpisi: " + ex.Message.ToString();
                throw ex;
            }
        }

        /// <summary>
        /// Reloads SignedInfo into its own document, canonicalizes it and signs those bytes with
        /// TORVALIXSignatureBytes. On success the raw bytes go to signatureBytesForTimeStamping and
        /// their Base64 into SignatureValue. Any exception, including the one
        /// TORVALIXSignatureBytes rethrows, is turned into error text and a false return.
        /// </summary>
        bool DodajSignatureValue(X509Certificate2 Certificate, ref XmlElement SignedInfoElement, ref XmlElement SignatureValueElement)
        {
            bool bOK = false;
            try
            {
                byte[] TransformedBytes = null;
                byte[] SignatureValueBytes = null;

                var SignedInfoDocument = new XmlDocument();
                SignedInfoDocument.LoadXml(SignedInfoElement.OuterXml);

                if (!Razno.OSAC14NTransformBytes(SignedInfoDocument, ref TransformedBytes))
                {
                    return bOK;
                }
                if (!TORVALIXSignatureBytes(Certificate, TransformedBytes, ref SignatureValueBytes))
                {
                    return bOK;
                }
                signatureBytesForTimeStamping = SignatureValueBytes;
                SignatureValueElement.InnerText = Convert.ToBase64String(SignatureValueBytes);
                bOK = true;
            }
            catch (Exception ex)
            {
                opResponse.ErrorDescription = opResponse.ErrorDescription + PocetniParametri.TXTPoruke[176] + Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message + Environment.NewLine;
            }
            return bOK;
        }

        /// <summary>
        /// Signs DataBytes with the certificate's RSA private key using PKCS#1 v1.5 padding. It
        /// hashes the data with param.HashAlgoritam and passes that hash to SignHash under the
        /// matching HashAlgorithmName, so length and name agree. Returns false for a missing key, a
        /// key under 1024 bits, a hashing failure, an algorithm other than SHA256/384/512 (SHA1
        /// included) or a SignHash error. Other exceptions are logged and rethrown.
        /// </summary>
        public bool TORVALIXSignatureBytes(X509Certificate2 Certificate, byte[] DataBytes, ref byte[] SignatureBytes)
        {
            try
            {
                // The using block disposes the key object when the method leaves, on every path.
                using (RSA rsa = Certificate.GetRSAPrivateKey())
                {
                    if (rsa == null)
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Greska: RSA private key nije dostupan";
                        opResponse.ErrorDescription = opResponse.ErrorDescription + "Doslo je do greske pri pokusaju pristupanja privatnom kljucu" + System.Environment.NewLine;
                        return false;
                    }
                    // KeySize is in bits: a 2048-bit key passes and a 512-bit key stops here.
                    if (rsa.KeySize < 1024)
                    {
                        opResponse.ErrorDescription += PocetniParametri.TXTPoruke[832];
                        return false;
                    }
                    byte[] HashBytes = null;
                    SigningFunctions.opResponse.AdditionalInfo += " *** Razno.OSASHA1HashBytes ";
                    if (!Razno.OSASHA1HashBytes(DataBytes, ref HashBytes, param.HashAlgoritam))
                    {
                        return false;
                    }

                    HashAlgorithmName hashAlgorithm;

                    if (param.HashAlgoritam == EnumAlgoritam.SHA256)
                        hashAlgorithm = HashAlgorithmName.SHA256;
                    else if (param.HashAlgoritam == EnumAlgoritam.SHA384)
                        hashAlgorithm = HashAlgorithmName.SHA384;
                    else if (param.HashAlgoritam == EnumAlgoritam.SHA512)
                        hashAlgorithm = HashAlgorithmName.SHA512;
                    else
                    {
                        opResponse.ErrorDescription += "Nepodržan hash algoritam";
                        return false;
                    }


                    // Started just before SignHash; the finally below stops it whether signing
                    // succeeds or throws.
                    timer.Enabled = true;
                    timer.Interval = 36000;
                    timer.Start();

                    try
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Pozivamo rsa.SignHash ";
                        SignatureBytes = rsa.SignHash(HashBytes, hashAlgorithm, RSASignaturePadding.Pkcs1);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        opResponse.ErrorDescription += "Greska kod rsa.SignHash za " + hashAlgorithm.Name + ": " + ex.Message;
                        opResponse.IsSigningSuccessful = false;
                        return false;
                    }
                    finally
                    {
                        timer.Stop();
                    }
                }
            }
            catch (Exception ex)
            {
                opResponse.ErrorDescription = opResponse.ErrorDescription + "Greska u metodi TORVALIXSignatureBytesRet: " + ex.Message;

                SigningFunctions.opResponse.AdditionalInfo += " *** Greska u metodi TORVALIXSignatureBytesRet: " + ex.Message;
                throw;
            }
        }

        /// <summary>
        /// Builds ds:Object, then QualifyingProperties (Target "#" plus SignatureID),
        /// SignedProperties (Id SignedPropertiesID) and SignedSignatureProperties with SigningTime
        /// and SigningCertificateV2. When Commitment.Id is set, it also adds
        /// SignedDataObjectProperties. SignatureID and SignedPropertiesID must already be set. It
        /// returns false at the first failing step and swallows exceptions, so callers learn only
        /// that it failed.
        /// </summary>
        bool DodajObjekatElement(ref XmlElement SignatureElement, XmlDocument XMLtoSign, DateTime VremePotpisaUTC)
        {
            SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u metodu DodajObjekatElement.";
            bool bOK = false;
            try
            {
                XmlElement ObjectElement = null;
                XmlElement QualifyingPropertiesElement = null;
                XmlElement SignedPropertiesElement = null;
                XmlElement SignedSignaturePropertiesElement = null;
                if (!XMLOperations.DodajNode("ds:Object", ref SignatureElement, ref ObjectElement, XMLtoSign, SignatureElement.NamespaceURI))
                {
                    return bOK;
                }

                // QualifyingProperties is parsed in a separate document so that it carries the
                // XAdES 1.3.2 default namespace, then imported. Its children are created in that
                // namespace through QualifyingPropertiesElement.NamespaceURI.
                string XMLtoTransform = "<QualifyingProperties xmlns=\"http://uri.etsi.org/01903/v1.3.2#\"></QualifyingProperties>";
                var xml = new XmlDocument();
                xml.LoadXml(XMLtoTransform);
                QualifyingPropertiesElement = (XmlElement)xml.FirstChild;
                ObjectElement.AppendChild(XMLtoSign.ImportNode(QualifyingPropertiesElement, true));

                // The local variable still points at the node in the temporary document, so the
                // imported copy is fetched again. The Object was empty, so its FirstChild is that
                // copy.
                QualifyingPropertiesElement = (XmlElement)ObjectElement.FirstChild;
                if (!XMLOperations.DodajAzurirajAtrribute("Target", "#" + SignatureID, ref QualifyingPropertiesElement, XMLtoSign))
                {
                    return bOK;
                }

                if (!XMLOperations.DodajNode("SignedProperties", ref QualifyingPropertiesElement, ref SignedPropertiesElement, XMLtoSign, QualifyingPropertiesElement.NamespaceURI))
                {
                    return bOK;
                }
                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignedPropertiesID, ref SignedPropertiesElement, XMLtoSign))
                {
                    return bOK;
                }

                if (!XMLOperations.DodajNode("SignedSignatureProperties", ref SignedPropertiesElement, ref SignedSignaturePropertiesElement, XMLtoSign, SignedPropertiesElement.NamespaceURI))
                {
                    return bOK;
                }
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Dodali smo SignedSignatureProperties node.";

                XmlElement SigningTimeElement = null;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo SigningTime.";
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** VremePotpisaUTC: " + VremePotpisaUTC.ToString();
                string Datum = "";
                if (!XMLOperations.DodajNode("SigningTime", ref SignedSignaturePropertiesElement, ref SigningTimeElement, XMLtoSign, SignedSignaturePropertiesElement.NamespaceURI))
                {
                    return bOK;
                }
                // SigningTime sits inside SignedProperties, so the time written here is covered by
                // the signature through the SignedProperties reference.
                if (!Razno.KonvertujDateUString(VremePotpisaUTC, ref Datum))
                {
                    return bOK;
                }
                SigningTimeElement.InnerText = Datum;
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** SigningTimeString: " + Datum;

                // signing-certificate
                X509Certificate2 Certificate = null;

                XmlElement SigningCertificateElement = null;
                XmlElement CertElement = null;
                XmlElement CertDigestElement = null;
                XmlElement DigestMethodElement = null;
                XmlElement DigestValueElement = null;
                Certificate = this.SignerCertSaStatusom.cert;
                // SigningCertificateV2 binds the certificate to the signature. DigestValue hashes
                // RawData with param.HashAlgoritam, while the DigestMethod Algorithm comes from
                // PocetniParametri.AlgoritamURL. Verify recomputes the digest with the algorithm
                // named in DigestMethod, so these two settings must agree.
                if (!XMLOperations.DodajNode("SigningCertificateV2", ref SignedSignaturePropertiesElement, ref SigningCertificateElement, XMLtoSign, SignedSignaturePropertiesElement.NamespaceURI))
                {
                    return bOK;
                }
                if (!XMLOperations.DodajNode("Cert", ref SigningCertificateElement, ref CertElement, XMLtoSign, SignedSignaturePropertiesElement.NamespaceURI))
                {
                    return bOK;
                }
                if (!XMLOperations.DodajNode("CertDigest", ref CertElement, ref CertDigestElement, XMLtoSign, SignedSignaturePropertiesElement.NamespaceURI))
                {
                    return bOK;
                }
                if (!XMLOperations.DodajNode("ds:DigestMethod", ref CertDigestElement, ref DigestMethodElement, XMLtoSign, "http://www.w3.org/2000/09/xmldsig#"))
                {
                    return bOK;
                }
                if (!XMLOperations.DodajAzurirajAtrribute("Algorithm", PocetniParametri.AlgoritamURL, ref DigestMethodElement, XMLtoSign))
                {
                    return bOK;
                }
                if (!XMLOperations.DodajNode("ds:DigestValue", ref CertDigestElement, ref DigestValueElement, XMLtoSign, "http://www.w3.org/2000/09/xmldsig#"))
                {
                    return bOK;
                }
                byte[] Rawdata = Certificate.RawData;
                byte[] Hash = null;
                Razno.OSASHA1HashBytes(Rawdata, ref Hash, param.HashAlgoritam);
                string CertDigestBase64 = Convert.ToBase64String(Hash);

                string CertHashBase64 = Convert.ToBase64String(Certificate.GetCertHash());
                DigestValueElement.InnerText = CertDigestBase64;
                string StrBase10 = "";
                int BrGr = 0;
                string TxtGr = "";
                // The serial conversion must succeed for the Object to be built. A serial longer
                // than 36 hex digits, or text that does not parse as hex, makes
                // DodajObjekatElement return false.
                if (!ConvertHexToBase10(Certificate.GetSerialNumberString(), ref StrBase10, ref BrGr, ref TxtGr))
                {
                    return bOK;
                }
                // The commitment elements are written only for a non-empty Commitment.Id.
                // AllSignedDataObjects is added empty beside CommitmentTypeId.
                if (!string.IsNullOrEmpty(this.Commitment.Id))
                {
                    XmlElement SignedDataObjectPropertiesElement = null;
                    XmlElement CommitmentTypeIndicationElement = null;
                    XmlElement CommitmentTypeIdElement = null;
                    XmlElement IdentifierElement = null;
                    XmlElement AllSignedDataObjectsElement = null;
                    if (!XMLOperations.DodajNode("SignedDataObjectProperties", ref SignedPropertiesElement, ref SignedDataObjectPropertiesElement, XMLtoSign, SignedPropertiesElement.NamespaceURI))
                    {
                        return bOK;
                    }
                    if (!XMLOperations.DodajNode("CommitmentTypeIndication", ref SignedDataObjectPropertiesElement, ref CommitmentTypeIndicationElement, XMLtoSign, SignedDataObjectPropertiesElement.NamespaceURI))
                    {
                        return bOK;
                    }
                    if (!XMLOperations.DodajNode("CommitmentTypeId", ref CommitmentTypeIndicationElement, ref CommitmentTypeIdElement, XMLtoSign, CommitmentTypeIndicationElement.NamespaceURI))
                    {
                        return bOK;
                    }
                    if (!XMLOperations.DodajNode("Identifier", ref CommitmentTypeIdElement, ref IdentifierElement, XMLtoSign, CommitmentTypeIdElement.NamespaceURI))
                    {
                        return bOK;
                    }
                    IdentifierElement.InnerText = Commitment.Id;
                    if (!XMLOperations.DodajNode("AllSignedDataObjects", ref CommitmentTypeIndicationElement, ref AllSignedDataObjectsElement, XMLtoSign, CommitmentTypeIndicationElement.NamespaceURI))
                    {
                        return bOK;
                    }
                }


                bOK = true;
            }
            catch (Exception)
            {
            }
            return bOK;



        }

        /// <summary>
        /// Hashes the UTF-8 bytes of input and returns lowercase hex, two characters per byte; a
        /// 32-byte SHA-256 result gives 64 characters. VerifyHash compares such strings without
        /// regard to case.
        /// </summary>
        private static string GetHash(HashAlgorithm hashAlgorithm, string input)
        {

            // Convert the input string to a byte array and compute the hash.
            byte[] data = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(input));

            // Create a new Stringbuilder to collect the bytes
            // and create a string.
            var sBuilder = new StringBuilder();

            // Loop through each byte of the hashed data 
            // and format each one as a hexadecimal string.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Return the hexadecimal string.
            return sBuilder.ToString();
        }

        // Verify a hash against a string.
        private static bool VerifyHash(HashAlgorithm hashAlgorithm, string input, string hash)
        {
            // Hash the input.
            string hashOfInput = GetHash(hashAlgorithm, input);

            // Create a StringComparer an compare the hashes.

            return 0 == StringComparer.OrdinalIgnoreCase.Compare(hashOfInput, hash);
        }


        /// <summary>
        /// Converts a hex serial of up to 36 digits to decimal by long division over three 48-bit
        /// limbs. The string is left-padded to 36 digits and split into 12-digit parts: p2 is the
        /// high part, p1 the middle and p0 the low. BrGreske 1 means the input is too long; 2 means
        /// a parse or other exception, with its message in TextGreske.
        /// </summary>
        public bool ConvertHexToBase10(string hexString, ref string Base10String, ref int BrGreske, ref string TextGreske)
        {
            try
            {
                if (hexString.Length > 36)
                {
                    BrGreske = 1;
                    return false;
                }
                ulong iTemp1;
                ulong iTemp2;
                string output = "";
                hexString = hexString.PadLeft(36, '0');
                ulong p0 = ulong.Parse(hexString.Substring(24, 12), NumberStyles.HexNumber);
                ulong p1 = ulong.Parse(hexString.Substring(12, 12), NumberStyles.HexNumber);
                ulong p2 = ulong.Parse(hexString.Substring(0, 12), NumberStyles.HexNumber);
                // Each pass divides the 144-bit value by 10. A higher limb's remainder times 2^48
                // is carried into the next lower limb before that limb is divided, and p0's
                // remainder is the next digit, prepended. For "FF", p0 is 255 and the digits 5, 5,
                // 2 give "255". Carries stay below 10·2^48, well within ulong. A zero value skips
                // the loop and returns an empty string.
                while ((p0 != 0) || (p1 != 0) || (p2 != 0))
                {
                    iTemp1 = (p2 % 10) * 281474976710656;  // 281474976710656 = (2^8) ^ 6
                    p1 = p1 + iTemp1;
                    iTemp2 = (p1 % 10) * 281474976710656;
                    p0 = p0 + iTemp2;
                    output = (p0 % 10) + output;
                    p0 = p0 / 10;
                    p1 = p1 / 10;
                    p2 = p2 / 10;
                }
                Base10String = output;
                return true;
            }
            catch (Exception ex)
            {
                BrGreske = 2;
                TextGreske = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Parses one ds:Signature for checking. It fills SignatureID, KeyInfoID, SignatureValueID,
        /// QualifyingProperties, DatumPotpisaLokal and Commitment, then IsEPES fills
        /// SignedPropertiesID and KolekcijaSertifikata. It must succeed before Verify or
        /// ValidateXades. Each broken rule, and any exception, sets status NotUnderstood through
        /// PostaviStatusPotpisa and returns false.
        /// </summary>
        public bool LoadXML(XmlElement _SignatureElement, string test)
        {
            bool bOK = false;
            try
            {
                SignatureElement = _SignatureElement;
                SignedXML = new SignedXml();
                SignedXML.LoadXml(SignatureElement);
                SignatureID = SignedXML.Signature.Id;
                KeyInfoID = SignedXML.Signature.KeyInfo.Id;
               
                if (!ProcitajJedinstveniAtribut(SignatureElement, "SignatureValue", "http://www.w3.org/2000/09/xmldsig#", "Id", ref SignatureValueID))
                {
                    return bOK;
                }
                int BrojQP = 0;
                XmlNode QualifyingPropertiesNode = null;
                XmlNode QualifyingPropertiesReferenceNode = null;
                XmlElement QualifyingPropertiesElement = null;
                // The first pass only rejects: a QualifyingPropertiesReference in any Object makes
                // the signature NotUnderstood.
                foreach (DataObject DataObject in SignedXML.Signature.ObjectList)
                {
                    if (!XMLOperations.NadjiNode("QualifyingPropertiesReference", DataObject.GetXml(), ref QualifyingPropertiesReferenceNode))
                    {
                        return bOK;
                    }
                    if (QualifyingPropertiesReferenceNode != null)
                    {
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[493] + ": Element <QualifyingPropertiesReference> is not implemented.");
                        return bOK;
                    }
                }
                // The second pass counts QualifyingProperties across all Objects, but keeps for
                // parsing only the first one in the XAdES 1.3.2 namespace.
                foreach (DataObject DataObject in SignedXML.Signature.ObjectList)
                {
                    QualifyingPropertiesNode = null;
                    if (!XMLOperations.NadjiNode("QualifyingProperties", DataObject.GetXml(), ref QualifyingPropertiesNode))
                    {
                        return bOK;
                    }
                    if (QualifyingPropertiesNode != null)
                    {
                        BrojQP = BrojQP + 1;
                        if (QualifyingPropertiesElement == null && (QualifyingPropertiesNode.NamespaceURI ?? "") == "http://uri.etsi.org/01903/v1.3.2#")
                        {
                            QualifyingPropertiesElement = (XmlElement)QualifyingPropertiesNode;
                        }
                    }
                }
                // Exactly one QualifyingProperties is required; zero fails here and two or more
                // fail just below.
                if (BrojQP == 0)
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[494] + ": Element <QualifyingProperties> does not exist.");
                    return bOK;
                }
                if (BrojQP > 1)
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[495] + ": Element <QualifyingProperties> can be used only once.");
                    return bOK;
                }
                string TextAtributa = null;
                // Target must be present on the single 1.3.2 QualifyingProperties and equal "#"
                // plus the signature Id; for example, Id Signature3 requires "#Signature3".
                if (!ProcitajJedinstveniAtribut(SignatureElement, "QualifyingProperties", "http://uri.etsi.org/01903/v1.3.2#", "Target", ref TextAtributa))
                {
                    return bOK;
                }
                if ((TextAtributa ?? "") != "#" + SignatureID)
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[496] + ": Attribute <Target> value must be equal to Signature <ID> attribute.");
                    return bOK;
                }
                QualifyingProperties = new QualifyingProperties();
                if (!QualifyingProperties.ProtumaciQualifyingProperties(QualifyingPropertiesElement))
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, QualifyingProperties.Greska);
                    return bOK;
                }
                DatumPotpisaLokal = QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningTime;

                // Commitment is copied from the parsed SignedDataObjectProperties so it can be
                // reported for the signature being checked, the reverse of what
                // DodajObjekatElement writes.
                Commitment.Id = (QualifyingProperties.SignedProperties.SignedDataObjectProperties).CommitmentTypeIndication.CommitmentTypeID.Identifier;
                Commitment.Opis = (QualifyingProperties.SignedProperties.SignedDataObjectProperties).CommitmentTypeIndication.CommitmentTypeID.Description;
                if (!IsEPES(QualifyingPropertiesElement))
                {
                    return bOK;
                }
                bOK = true;
            }
            catch (Exception ex)
            {
                PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[129] + "! " + Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message);
            }
            return bOK;
        }

        /// <summary>
        /// Reads attribute AttrName from the only element named ElementName in namespace ns at any
        /// depth below SourceElement. Procitao is cleared first, so a failure never leaves an
        /// earlier value. Zero matches, several matches or a missing attribute set NotUnderstood
        /// and return false.
        /// </summary>
        public bool ProcitajJedinstveniAtribut(XmlElement SourceElement, string ElementName, string ns, string AttrName, ref string Procitao)
        {
            bool bOK = false;
            try
            {
                XmlNodeList ElementList = null;
                XmlElement DomElement = null;
                Procitao = "";
                ElementList = SourceElement.GetElementsByTagName(ElementName, ns);
                if (ElementList != null)
                {
                    if (ElementList.Count == 1)
                    {
                        DomElement = (XmlElement)ElementList[0];
                        if (DomElement.HasAttribute(AttrName))
                        {
                            Procitao = DomElement.GetAttribute(AttrName);
                            bOK = true;
                        }
                        else
                        {
                            PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[615] + ": Element <" + ElementName + "> must have attribute " + AttrName + ".");
                            return bOK;
                        }
                    }
                    else
                    {
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[491] + ": Element <" + ElementName + "> can be used only once.");
                        return bOK;
                    }
                }
                else
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[492] + ": Element <" + ElementName + "> does not exist.");
                    return bOK;
                }
            }
            catch (Exception ex)
            {
                PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[521] + "! " + Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message);
            }
            return bOK;
        }

        /// <summary>
        /// Checks the signature whose Id equals SignatureID and sets the status through
        /// PostaviStatusPotpisa. The status is KriptografskiNeispravan when no certificate in
        /// KolekcijaSertifikata verifies the signature or the SigningCertificate digest differs;
        /// otherwise it is OK. LoadXML must run first. The signer certificate overwrites the global
        /// hash setting that later signing reads, and exceptions end in false.
        /// </summary>
        public bool ValidateXades(XmlDocument SignaturesDocument)
        {
            bool bOK = false;
            string OldPath = null;
            try
            {
                OldPath = Environment.CurrentDirectory;
                SignaturesDocument.PreserveWhitespace = true;
                var SignedXML = new SignedXml(SignaturesDocument);
                XmlNodeList nodeList = SignaturesDocument.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                XmlElement Signature = null;
                // If no Id matches, SignedXML stays unloaded and Signature keeps the last element
                // visited, which SignedXML1 loads further down. An element without an Id attribute
                // throws on the lookup.
                foreach (var signatureNode in nodeList)
                {
                    Signature = (XmlElement)signatureNode;
                    if ((Signature.Attributes["Id"].Value ?? "") == (SignatureID ?? ""))
                    {
                        SignedXML.LoadXml(Signature);
                        break;
                    }
                }

                var rsa = new RSACryptoServiceProvider();
                bool bValidSign = false;
                string GreskaText = null;
                // A single embedded certificate is taken as signer before any check. Its own
                // signature algorithm name, upper-cased (for example "sha256RSA" becomes
                // "SHA256RSA"), selects the global hash setting; names not listed leave that
                // setting unchanged.
                if (KolekcijaSertifikata.Count == 1)
                {
                    SignerCertSaStatusom.cert = (X509Certificate2)KolekcijaSertifikata.ElementAt(0).Item;
                    switch (SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }
                    
                    if (!Sertifikati.SubjectNameFromCert(SignerCertSaStatusom.cert, ref this.ImePotpisnika, ref GreskaText))
                    {
                        ImePotpisnika = "";
                    }
                }
                var cspParams = new CspParameters { KeyContainerName = "XML_DSIG_RSA_KEY" };
                var cspRsa = new RSACryptoServiceProvider(cspParams);

                var SignedXML1 = new SignedXml();
                XmlNodeList SignatureList = null;
                SignaturesDocument.PreserveWhitespace = true;
                SignatureList = SignaturesDocument.GetElementsByTagName("ds:Signature");
                SignedXML1.LoadXml(Signature);

                SignatureDescription SignatureDescription = CryptoConfig.CreateFromName("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256") as SignatureDescription;
                Type deformatterType = Type.GetType(SignatureDescription.KeyAlgorithm);
                Type keyType = SignerCertSaStatusom.cert.PublicKey.Key.GetType();
                var hashAlgorithm = SignatureDescription.CreateDigest();
                var digestAlgorithm = CryptoConfig.CreateFromName(SignatureDescription.DigestAlgorithm) as HashAlgorithm;
                var deformatter = SignatureDescription.CreateDeformatter(SignerCertSaStatusom.cert.PublicKey.Key);
                var signedcanon = new StringBuilder(SignedXML1.Signature.SignatureValue.Length * 2);
                foreach (byte i in SignedXML1.Signature.SignatureValue)
                {
                    signedcanon.Append(i.ToString("x2", CultureInfo.InvariantCulture));
                }
                signedcanon.ToString();

                string SignatureAlgorithm = SignerCertSaStatusom.cert.PublicKey.Key.SignatureAlgorithm;
                foreach (Reference Ref in SignedXML1.SignedInfo.References)
                {
                    string refType = string.Format(CultureInfo.InvariantCulture, "{0}#{1}", Ref.GetType().Name, Ref.GetHashCode().ToString("x8", CultureInfo.InvariantCulture));
                    Uri.TryCreate(Ref.Uri, UriKind.RelativeOrAbsolute, out Uri uri);
                }
                // Relative "file:.\\name" references written at signing resolve against the
                // working directory. It is switched to LicniDirektorijum for the checks and set
                // back to OldPath after the certificate loop.
                Environment.CurrentDirectory = PocetniParametri.LicniDirektorijum;
                SignedXML1.CheckSignature();
                SignedXML1.CheckSignature(SignerCertSaStatusom.cert, true);

                switch (SignatureAlgorithm)
                {
                    case "RSA":
                        SigningFunctions.opResponse.AdditionalInfo = SigningFunctions.opResponse.AdditionalInfo + " *** Usli smo u case RSACryptoServiceProvider ";
                        var publicKey = SignerCertSaStatusom.cert.PublicKey;
                        try
                        {
                            SignedXML1.CheckSignature();
                            SignedXML1.CheckSignature(SignerCertSaStatusom.cert, true);
                            AsymmetricAlgorithm asymmetricAlgorithm = new RSACng();
                            SignedXML1.CheckSignatureReturningKey(out asymmetricAlgorithm);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case "RSACng":
                        SigningFunctions.opResponse.AdditionalInfo = SigningFunctions.opResponse.AdditionalInfo + " *** Usli smo u case RSACng ";
                        RSACng key = (RSACng)SignerCertSaStatusom.cert.GetRSAPrivateKey();
                        SignedXML1.CheckSignature(key);
                        break;
                }
                SignedXML1.CheckSignature(SignerCertSaStatusom.cert, true);

                // This loop makes the decision. Each certificate is tried with
                // CheckSignature(cert, true), which checks the value without the chain. The first
                // success marks the signature valid, becomes SignerCertSaStatusom.cert, and sets
                // the global hash setting and the signer name.
                foreach (var item in KolekcijaSertifikata)
                {
                    X509Certificate2 sertifikat = (X509Certificate2)item.Item;
                    SignedXML.SigningKey = sertifikat.PublicKey.Key;
                    SignedXML.CheckSignature(sertifikat.PublicKey.Key);
                    SignedXML.CheckSignature();

                    // Verovatan problem (greska) u CheckSignature((X509Certificate2)item.Item, true) access bits for key container – XML_DSIG_RSA_KEY
                    if (SignedXML.CheckSignature((X509Certificate2)item.Item, true))
                    {
                        bValidSign = true;
                        SignerCertSaStatusom.cert = (X509Certificate2)item.Item;
                        switch (SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                        {
                            case "SHA1RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                                break;
                            case "SHA224RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                                break;
                            case "SHA256RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                                break;
                            case "SHA384RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                                break;
                            case "SHA512RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                                break;
                            case "SHA3256RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                                break;
                            case "SHA3384RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                                break;
                            case "SHA3512RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                                break;
                        }
                        if (!Sertifikati.SubjectNameFromCert((X509Certificate2)item.Item, ref ImePotpisnika, ref GreskaText))
                        {
                            ImePotpisnika = "";
                        }
                        break;
                    }
                }
                Environment.CurrentDirectory = OldPath;
                if (!bValidSign)
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.KriptografskiNeispravan, "");
                    return bOK;
                }
                // Only the first SigningCertificate entry is compared. The certificate's RawData
                // is hashed with the algorithm its DigestMethod names (resolved through
                // CryptoConfig), and the Base64 result must equal DigestValue exactly.
                if (this.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate != null)
                {
                    var signingCertificateNode = (QualifyingProperties.structSigningCertificate)this.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.ElementAt(0).Item;
                    if ((signingCertificateNode.DigestValue ?? "") == (Convert.ToBase64String(((HashAlgorithm)CryptoConfig.CreateFromName(signingCertificateNode.DigestMetod)).ComputeHash(SignerCertSaStatusom.cert.RawData)) ?? ""))
                    {
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.OK, "");
                    }
                    else
                    {
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.KriptografskiNeispravan, PocetniParametri.TXTPoruke[818]);
                        return bOK;
                    }
                }
                else
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.OK, "");
                }
                // Recomputes the SHA-512 digest of the canonical SignatureValue, the same input
                // the signing side sent to the TSA.
                if (this.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStamp.EncapsulatedTimeStamp != null)
                {
                    TimeStamp.TimeStampToken token = new TimeStamp.TimeStampToken(Convert.FromBase64String(this.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStamp.EncapsulatedTimeStamp));
                    byte[] Hash = null;
                    byte[] TransformedBytes = null;
                    var signatureValueDocument = new XmlDocument();
                    XmlNode SignatureValue = null;
                    XMLOperations.NadjiNode("SignatureValue", Signature, ref SignatureValue);
                    signatureValueDocument.LoadXml(SignatureValue.OuterXml);
                    Razno.OSAC14NTransformBytes(signatureValueDocument, ref TransformedBytes);
                    using (var inputStream = new MemoryStream(TransformedBytes))
                    {
                        Hash = TimeStamp.DigestUtils.ComputeDigest(inputStream, TimeStamp.Oid.SHA512);
                    }
                }

                bOK = true;
            }
            catch (Exception)
            {
            }
            return bOK;
        }

        /// <summary>
        /// Makes the same selection and checks as ValidateXades, but records the results in
        /// properties: the validity flags, the timestamp time and TSA, and the Final*Status codes.
        /// It returns true once it reaches the end, even when checks failed. It returns false on a
        /// SigningCertificate digest mismatch, or on an exception, whose details are stored in
        /// Greska and GreskaStackTrace. LoadXML must run first.
        /// </summary>
        public bool Verify(XmlDocument SignaturesDocument)
        {
            bool bOK = false;
            string OldPath = null;
            this.SignatureCryptoValid = false;
            this.CertificateValid = false;
            this.TimeStampValid = false;
            try
            {
                OldPath = Environment.CurrentDirectory;
                SignaturesDocument.PreserveWhitespace = true;
                var SignedXML = new SignedXml(SignaturesDocument);
                XmlNodeList nodeList = SignaturesDocument.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
                XmlElement Signature = null;
                foreach (var signatureNode in nodeList)
                {
                    Signature = (XmlElement)signatureNode;
                    if ((Signature.Attributes["Id"].Value ?? "") == (SignatureID ?? ""))
                    {
                        SignedXML.LoadXml(Signature);
                        break;
                    }
                }
                // Switched before any check so that relative file references resolve under
                // LicniDirektorijum; OldPath is restored after the certificate loop.
                Environment.CurrentDirectory = PocetniParametri.LicniDirektorijum;
                bool bValidSign = false;
                string GreskaText = null;
                if (KolekcijaSertifikata.Count == 1)
                {
                    SignerCertSaStatusom.cert = (X509Certificate2)KolekcijaSertifikata.ElementAt(0).Item;
                    switch (SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }

                    if (!Sertifikati.SubjectNameFromCert(SignerCertSaStatusom.cert, ref this.ImePotpisnika, ref GreskaText))
                    {
                        ImePotpisnika = "";
                    }
                }
                var cspParams = new CspParameters { KeyContainerName = "XML_DSIG_RSA_KEY" };

                var SignedXML1 = new SignedXml();
                XmlNodeList SignatureList = null;
                SignaturesDocument.PreserveWhitespace = true;
                SignatureList = SignaturesDocument.GetElementsByTagName("ds:Signature");
                SignedXML1.LoadXml(Signature);

                SignatureDescription SignatureDescription = CryptoConfig.CreateFromName("http://www.w3.org/2001/04/xmldsig-more#rsa-sha256") as SignatureDescription;
                var hashAlgorithm = SignatureDescription.CreateDigest();
                var digestAlgorithm = CryptoConfig.CreateFromName(SignatureDescription.DigestAlgorithm) as HashAlgorithm;
                var deformatter = SignatureDescription.CreateDeformatter(SignerCertSaStatusom.cert.PublicKey.Key);

                string SignatureAlgorithm = SignerCertSaStatusom.cert.PublicKey.Key.SignatureAlgorithm;

                RSA key = null;
                // The certificate tested here is the single embedded one or, when there are
                // several, whatever SignerCertSaStatusom.cert held on entry.
                if(SignedXML1.CheckSignature(SignerCertSaStatusom.cert, true))
                    this.SignatureCryptoValid = true;
                else 
                    this.SignatureCryptoValid= false;

                // With verifySignatureOnly false, the certificate chain is also built and checked,
                // so this flag depends on the machine's certificate settings as well as on the
                // signature.
                if (SignedXML1.CheckSignature(SignerCertSaStatusom.cert, false))
                    this.SignatureCryptoValidWithCertValidation = true;
                else
                    this.SignatureCryptoValidWithCertValidation = false;

                switch (SignatureAlgorithm)
                {
                    case "RSA":
                        SigningFunctions.opResponse.AdditionalInfo = SigningFunctions.opResponse.AdditionalInfo + " *** Usli smo u case RSACryptoServiceProvider ";
                        var publicKey = SignerCertSaStatusom.cert.PublicKey;
                        try
                        {
                            SignedXML1.CheckSignature();
                            SignedXML1.CheckSignature(SignerCertSaStatusom.cert, true);
                            AsymmetricAlgorithm asymmetricAlgorithm = new RSACng();
                            SignedXML1.CheckSignatureReturningKey(out asymmetricAlgorithm);
                        }
                        catch (Exception)
                        {
                        }
                        break;
                    case "RSACng":
                        SigningFunctions.opResponse.AdditionalInfo = SigningFunctions.opResponse.AdditionalInfo + " *** Usli smo u case RSACng ";
                        key = (RSACng)SignerCertSaStatusom.cert.GetRSAPrivateKey();
                        SignedXML1.CheckSignature(key);
                        break;
                }
    
                // Searches for the certificate that verifies the signature. The first hit becomes
                // the signer and drives the global hash setting. If nothing verifies,
                // SignatureCryptoValid is cleared below even when the earlier check set it.
                foreach (var item in KolekcijaSertifikata)
                {
                    X509Certificate2 sertifikat = (X509Certificate2)item.Item;
                    SignedXML.SigningKey = sertifikat.PublicKey.Key;
                    SignedXML.CheckSignature(sertifikat.PublicKey.Key);
                    SignedXML.CheckSignature();

                    // Verovatan problem (greska) u CheckSignature((X509Certificate2)item.Item, true) access bits for key container – XML_DSIG_RSA_KEY
                    if (SignedXML.CheckSignature((X509Certificate2)item.Item, true))
                    {
                        bValidSign = true;
                        SignerCertSaStatusom.cert = (X509Certificate2)item.Item;
                        switch (SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                        {
                            case "SHA1RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                                break;
                            case "SHA224RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                                break;
                            case "SHA256RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                                break;
                            case "SHA384RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                                break;
                            case "SHA512RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                                break;
                            case "SHA3256RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                                break;
                            case "SHA3384RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                                break;
                            case "SHA3512RSA":
                                PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                                break;
                        }
                        if (!Sertifikati.SubjectNameFromCert((X509Certificate2)item.Item, ref ImePotpisnika, ref GreskaText))
                        {
                            ImePotpisnika = "";
                        }
                        break;
                    }
                }
                Environment.CurrentDirectory = OldPath;
                if (!bValidSign)
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.KriptografskiNeispravan, "");
                    this.SignatureCryptoValid = false;
                }
                else if (this.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate != null)
                { 
                    // Only the first SigningCertificate entry counts. Its DigestMethod names the
                    // hash, and the Base64 of that hash over RawData must equal DigestValue. A
                    // mismatch returns false at once, before ValidationSuccessful and the final
                    // codes are set.
                    var signingCertificateNode = (QualifyingProperties.structSigningCertificate)this.QualifyingProperties.SignedProperties.SignedSignatureProperties.SigningCertificate.ElementAt(0).Item;
                    byte[] Rawdata = SignerCertSaStatusom.cert.RawData;
                    byte[] Hash = ((HashAlgorithm)CryptoConfig.CreateFromName(signingCertificateNode.DigestMetod)).ComputeHash(Rawdata);
                    string base64cert = Convert.ToBase64String(Hash);

                    if ((signingCertificateNode.DigestValue ?? "") == (base64cert ?? ""))
                    {
                        this.CertificateValid = true;
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.OK, "");
                    }
                    else
                    {
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.KriptografskiNeispravan, PocetniParametri.TXTPoruke[818]);
                        this.CertificateValid = false;
                        return bOK;
                    }
                }
                else
                {
                    // Without a SigningCertificate the status is OK, but CertificateValid stays
                    // false, which later selects certificate code 882.
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.OK, "");
                }
                if (this.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStamp.EncapsulatedTimeStamp != null)
                {
                    TimeStamp.TimeStampToken timestampToken = new TimeStamp.TimeStampToken(Convert.FromBase64String(this.QualifyingProperties.UnsignedProperties.UnsignedSignatureProperties.SignatureTimeStamp.EncapsulatedTimeStamp));
                    byte[] Hash = null;
                    byte[] TransformedBytes = null;
                    var signatureValueDocument = new XmlDocument();
                    XmlNode SignatureValue = null;
                    XMLOperations.NadjiNode("SignatureValue", Signature, ref SignatureValue);
                    signatureValueDocument.LoadXml(SignatureValue.OuterXml);
                    Razno.OSAC14NTransformBytes(signatureValueDocument, ref TransformedBytes);
                    using (var inputStream = new MemoryStream(TransformedBytes))
                    {
                        Hash = TimeStamp.DigestUtils.ComputeDigest(inputStream, TimeStamp.Oid.SHA512);
                    }
                    // The token's message imprint must equal the SHA-512 digest of the canonical
                    // SignatureValue, which is how the signing methods built the request. Changing
                    // the canonicalization or the digest on either side breaks this match.
                    if (timestampToken.MessageImprint.HashedMessage.SequenceEqual(Hash))
                    {
                        this.TimeStampValid = true;
                    }
                    else
                    {
                        this.TimeStampValid = false;
                    }
                    // Time and TSA identity are recorded whether or not the imprint matched.
                    this.TimestampDateTime = (DateTime)timestampToken.Time;
                    this.TimestampTsaId = timestampToken.TsaInformation;

                }

                this.ValidationSuccessful = true;
                // Codes are assigned in sequence and later checks override earlier ones. Valid
                // crypto with a valid certificate gives 873/878, and invalid crypto gives 874/879.
                // Valid crypto with an invalid certificate first gets 874/879, then is overwritten
                // to 881/878.
                if (this.signatureCryptoValid && this.CertificateValid)
                {
                    this.FinalSignatureStatus = 873;
                    this.FinalValidationStatus = 878;
                }
                else
                {
                    this.FinalSignatureStatus = 874;
                    this.FinalValidationStatus = 879;
                }
                if (this.signatureCryptoValid && !this.CertificateValid)
                {
                    this.FinalSignatureStatus = 881;
                    this.FinalValidationStatus = 878;
                }
                // The certificate and timestamp codes are set independently: 875 or 882, and 876
                // or 877. A signature without a timestamp always gets 877.
                if (this.CertificateValid == true)
                {
                    this.FinalCertificateStatus = 875;
                }
                else { this.FinalCertificateStatus = 882; }
                if (this.TimeStampValid == true)
                {
                    this.FinalTimeStampStatus = 876;
                }
                else
                {
                    this.FinalTimeStampStatus = 877;
                }
            }
            catch (Exception ex)
            {
                this.ValidationSuccessful = false;
                this.Greska = ex.Message;
                this.GreskaStackTrace=ex.StackTrace;
                return bOK;
            }
        
            bOK = true;
            return bOK;


        }
        /// <summary>
        /// Derives the final status from StatusPotpisa and the signer certificate status, starting
        /// from entry 0 and downgrading. A null StatusSertifikata, or one that is OK or OKToSign,
        /// keeps entry 0. Returns false only when an exception occurs.
        /// </summary>
        public bool OdrediKonacanStatusPotpisa()
        {
            bool bOK = true;
            try
            {
                //  pretpostavljeno OK
                this.KonacanStatusPotpisa = Statusi.collKonacniStatusiPotpisa[0];
                //  da li je validacija ispravna
                if (this.StatusPotpisa.BrojStatusa != Statusi.enumStatusPotpisa.OK)
                {
                    this.KonacanStatusPotpisa = Statusi.collKonacniStatusiPotpisa[2]; // NotOK
                    return bOK;
                }
                //  da li je sertifikat dobar (OK je dobar ishod provere sertifikata iz potpisa)
                if (this.SignerCertSaStatusom.StatusSertifikata != null && this.SignerCertSaStatusom.StatusSertifikata.BrojStatusa != Statusi.enumStatusSertifikata.OKToSign
                    && this.SignerCertSaStatusom.StatusSertifikata.BrojStatusa != Statusi.enumStatusSertifikata.OK)
                {
                    // Of the failing certificate statuses, only GracePeriodNotPassed leads to
                    // entry 3; every other one leads to entry 2.
                    if (this.SignerCertSaStatusom.StatusSertifikata.BrojStatusa == Statusi.enumStatusSertifikata.GracePeriodNotPassed)
                    {
                        this.KonacanStatusPotpisa = Statusi.collKonacniStatusiPotpisa[3]; // OkNotValidCertificate
                    }
                    else
                    {
                        this.KonacanStatusPotpisa = Statusi.collKonacniStatusiPotpisa[2]; // NotOK
                    }
                    return bOK;
                }
            }
            catch (Exception)
            {
                bOK = false;
            }
            return bOK;
        }

        /// <summary>
        /// Enforces the structural rules checked before any cryptography. It requires a unique
        /// SignedProperties with an Id and SignedInfo references to it (type SignedProperties, URI
        /// "#" plus SignedPropertiesID). It also requires a reference to "#" plus KeyInfoID and at
        /// least one decodable X509Certificate in KeyInfo. It reads the SignedXML field, so LoadXML
        /// must have loaded it. On success KolekcijaSertifikata is replaced.
        /// </summary>
        public bool IsEPES(XmlElement QualifyingPropertiesXML)
        {
            bool bOK = false;
            try
            {
                if (!ProcitajJedinstveniAtribut(QualifyingPropertiesXML, "SignedProperties", "http://uri.etsi.org/01903/v1.3.2#", "Id", ref SignedPropertiesID))
                {
                    return bOK;
                }

                //Verifications V0,Vb
                //There must be references in SignedInfo to : the SignedPropertiesID and the KeyInfo element.                
                //    If there are not, the signature MUST be considered invalid  
                {
                    bool RefOK = false;
                    foreach (Reference Reference in SignedXML.SignedInfo.References)
                    {
                        // Both reference searches scan every reference, so their order in
                        // SignedInfo does not matter, and the single & evaluates both comparisons.
                        if ((Reference.Type ?? "") == "http://uri.etsi.org/01903#SignedProperties" & (Reference.Uri ?? "") == "#" + SignedPropertiesID)
                        {
                            RefOK = true;   // We have found the signed properties.
                        }
                    }
                    if (RefOK)
                    {
                        RefOK = false;
                        foreach (Reference Reference in SignedXML.SignedInfo.References)
                        {
                            if ((Reference.Uri ?? "") == "#" + KeyInfoID)
                            {
                                RefOK = true;   // We have found the signed KeyInfoElement.
                            }
                        }
                        if (!RefOK)
                        {
                            PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[498] + ": Element <KeyInfo> must be signed.");
                            return bOK;
                        }
                    }
                    else
                    {
                        PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[499] + ": Element <SignedProperties> must be signed.");
                        return bOK;
                    }
                }


                // Certificates are found anywhere inside KeyInfo by local name in the XML-DSig
                // namespace, so several X509Data blocks all contribute.
                XmlElement keyInfo = SignedXML.KeyInfo.GetXml();
                XmlNodeList certList = keyInfo.GetElementsByTagName("X509Certificate", SignedXml.XmlDsigNamespaceUrl);

                X509Certificate2 SignersCert = null;
                byte[] certBytes = null;

                if (certList.Count != 0)
                {
                    KolekcijaSertifikata = new List<AllCollections>();
                    foreach (XmlNode node in certList)
                    {
                        SignersCert = null;
                        if ((certBytes != null))
                        {
                            Array.Clear(certBytes, 0, certBytes.Length - 1);
                        }
                        try
                        { 
                            // Invalid Base64 or certificate bytes stop the method at the first bad
                            // entry, with status NotUnderstood.
                            certBytes = Convert.FromBase64String(node.InnerText);
                            SignersCert = new X509Certificate2(certBytes);
                        }
                        catch (Exception)
                        {
                            PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[501] + ": Element <X509Certificate> must contain Base64 encoded certificate.");
                            return false;
                        }
                        AllCollections Item = new AllCollections();
                        Item.Item = SignersCert;
                        KolekcijaSertifikata.Add(Item);
                    }
                }
                else
                {
                    PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[500] + ": Element <KeyInfo> does not contain any certificates.");
                    return bOK;
                }
                bOK = true;
            }
            catch (Exception ex)
            {
                PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[518] + "! " + Environment.NewLine + PocetniParametri.TXTPoruke[204] + ": " + ex.Message);
            }
            return bOK;

        }

        #region main

        /// <summary>
        /// First half of two-step signing. It builds the same structure as Potpisi (KeyInfo,
        /// SignedProperties, file and countersignature references, SignatureValue Id) but does not
        /// sign. It returns BytesToBeSigned, the canonical SignedInfo bytes rather than a digest,
        /// and XMLinProgress, the working document. An outside signer signs the bytes, and
        /// PotpisiWebEnd takes that value together with the same document. SignatureValueID stays
        /// in the field for PotpisiWebEnd to reuse.
        /// </summary>
        public PotpisiWebStartResponse PotpisiWebStart(string BrPotpisa, ref XmlDocument SignaturesDocument, DateTime VremePotpisaUTC, bool includeTimestamp, string TSA)
        {
            PotpisiWebStartResponse potpisiResponse = new PotpisiWebStartResponse();
            potpisiResponse.Success = false;
            this.includeTimestamp = includeTimestamp;

            XmlElement SignatureElement = default;
            XmlNode SignedInfoNode = default;
            XmlNode SignatureValueNode = default;
            XmlElement KeyInfoElement = default;
            XmlElement X509DataElement = default;
            XmlElement X509CertificateElement = default;
            try
            {
                webApiXadesStartResponse.AdditionalInfo += " *** Dodavanje osnovnih XML elemenata ";
                XmlDocument XMLtoTransform = new XmlDocument();
                // The declared SignatureMethod comes from PocetniParametri.HashAlgoritam here, so
                // the outside signer has to use that same algorithm.
                XMLtoTransform.LoadXml(XMLTemplateRSASHA);
                SignatureElement = (XmlElement)XMLtoTransform.FirstChild;
                SignatureID = "Signature" + BrPotpisa;
                KeyInfoID = "KeyInfo" + BrPotpisa;
                SignatureValueID = "SignatureValue" + BrPotpisa;
                SignedPropertiesID = "SignedProperties" + BrPotpisa;
                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureID, ref SignatureElement, XMLtoTransform))
                {
                    return potpisiResponse;
                }
                if (!XMLOperations.NadjiNode("SignedInfo", SignatureElement, ref SignedInfoNode))
                {
                    return potpisiResponse;
                }
                if (SignedInfoNode == null)
                {
                    potpisiResponse.ErrorDescription += PocetniParametri.TXTPoruke[486];
                    return potpisiResponse;
                }

                if (!XMLOperations.DodajNode("ds:KeyInfo", ref SignatureElement, ref KeyInfoElement, XMLtoTransform, SignatureElement.NamespaceURI))
                {
                    return potpisiResponse;
                }
                if (!XMLOperations.DodajAzurirajAtrribute("Id", KeyInfoID, ref KeyInfoElement, XMLtoTransform))
                {
                    return potpisiResponse;
                }

                if (!XMLOperations.DodajNode("ds:X509Data", ref KeyInfoElement, ref X509DataElement, XMLtoTransform, KeyInfoElement.NamespaceURI))
                {
                    return potpisiResponse;
                }
                if (!XMLOperations.DodajNode("ds:X509Certificate", ref X509DataElement, ref X509CertificateElement, XMLtoTransform, X509DataElement.NamespaceURI))
                {
                    return potpisiResponse;
                }
                X509CertificateElement.InnerText = Convert.ToBase64String(SignerCertSaStatusom.cert.RawData);

                XmlElement SignedInfoElement = (XmlElement)SignedInfoNode;
                webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo KeyInfoElement referencu ";
                if (!XMLOperations.DodajXMLReferencu(KeyInfoElement, "#" + KeyInfoID, ref SignedInfoElement, XMLtoTransform, "", param.HashAlgoritam))
                {
                    return potpisiResponse;
                }

                if (!DodajObjekatElement(ref SignatureElement, XMLtoTransform, VremePotpisaUTC))
                {
                    return potpisiResponse;
                }

                XmlElement SignedPropertiesElement = (XmlElement)SignatureElement.GetElementsByTagName("SignedProperties", "http://uri.etsi.org/01903/v1.3.2#")[0];
                webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo SignedProperties referencu ";
                if (!XMLOperations.DodajXMLReferencu(SignedPropertiesElement, "#" + SignedPropertiesID, ref SignedInfoElement, XMLtoTransform, "http://uri.etsi.org/01903#SignedProperties", param.HashAlgoritam))
                {
                    return potpisiResponse;
                }
                webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo fajl referencu ";
                webApiXadesStartResponse.AdditionalInfo += " *** Ukupno FileReferences: " + (FileReferences != null ? FileReferences.Count : 0).ToString();
                if (FileReferences != null)
                {
                    foreach (var item in FileReferences)
                    {
                        Referenca refer = (Referenca)item.Item;
                        if (!XMLOperations.DodajFileReferencu(refer.Path, "file:.\\" + refer.URI, ref SignedInfoElement, XMLtoTransform, refer.HASH, param.HashAlgoritam))
                        {
                            return potpisiResponse;
                        }
                    }
                }
                if (CounterReferences != null)
                {
                    XmlElement SpoljniSignatureValueElement = null;
                    foreach (var itm in CounterReferences)
                    {
                        Referenca refer = (Referenca)itm.Item;
                        if (!XMLOperations.VratiElementPoIdiju(SignaturesDocument, "SignatureValue", "http://www.w3.org/2000/09/xmldsig#", refer.URI, ref SpoljniSignatureValueElement))
                        {
                            return potpisiResponse;
                        }
                        if (SpoljniSignatureValueElement != null)
                        {
                            if (!XMLOperations.DodajXMLReferencu(SpoljniSignatureValueElement, "#" + refer.URI, ref SignedInfoElement, XMLtoTransform, "http://uri.etsi.org/01903#CountersignedSignature", param.HashAlgoritam))
                            {
                                return potpisiResponse;
                            }
                        }
                        else
                        {
                            potpisiResponse.ErrorDescription += PocetniParametri.TXTPoruke[626] + " <SignatureValue>" + PocetniParametri.TXTPoruke[625] + refer.URI;
                            return potpisiResponse;
                        }
                    }
                }

                if (!XMLOperations.NadjiNode("SignatureValue", SignatureElement, ref SignatureValueNode))
                {
                    return potpisiResponse;
                }
                XmlElement SignatureValueElement = (XmlElement)SignatureValueNode;

                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureValueID, ref SignatureValueElement, XMLtoTransform))
                {
                    return potpisiResponse;
                }
                // From here on SignedInfo must not change, because the outside signature covers
                // exactly these bytes. Later additions have to stay outside SignedInfo, as the
                // timestamp in PotpisiWebEnd does.
                potpisiResponse.BytesToBeSigned = GetBytesToBeSigned(ref SignedInfoElement, ref SignatureValueElement);
                // The caller must hand this document back unchanged to PotpisiWebEnd together with
                // the signature value.
                potpisiResponse.XMLinProgress = XMLtoTransform;

                webApiXadesStartResponse.AdditionalInfo += " *** Uspesno smo zavrsili prvi deo kreiranja XADES potpisa.";
                potpisiResponse.Success=true;
                
                return potpisiResponse;
            }
            catch (Exception ex)
            {
                webApiXadesStartResponse.AdditionalInfo = webApiXadesStartResponse.AdditionalInfo + " *** Doslo je do greske u metodi NoviPotpis.Potpisi: " + ex.Message.ToString();
                throw ex;
            }
        }

        /// <summary>
        /// Variant of PotpisiWebStart that uses exclusive canonicalization for the template, the
        /// references and the bytes to sign, and adds no countersignature references. Each
        /// FileReferences item becomes an empty-URI content reference carrying the caller's
        /// precomputed HASH. A null or empty FileReferences only logs a warning, so the signature
        /// then covers KeyInfo and SignedProperties alone. Null or empty BytesToBeSigned fails the
        /// call; PotpisiWebEndXml finishes the process.
        /// </summary>
        public PotpisiWebStartResponse PotpisiWebStartXml(string BrPotpisa, ref XmlDocument SignaturesDocument, DateTime VremePotpisaUTC, bool includeTimestamp, string TSA)
        {
            PotpisiWebStartResponse potpisiResponse = new PotpisiWebStartResponse();
            potpisiResponse.Success = false;
            this.includeTimestamp = includeTimestamp;

            try
            {
                webApiXadesStartResponse.AdditionalInfo += " *** Dodavanje osnovnih XML elemenata za XML string ";
                XmlDocument XMLtoTransform = new XmlDocument();
                XMLtoTransform.LoadXml(XMLTemplateRSASHA_Exc);
                XmlElement SignatureElement = null;
                XmlNode SignedInfoNode = null;
                XmlNode SignatureValueNode = null;
                XmlElement KeyInfoElement = default;
                XmlElement X509DataElement = default;
                XmlElement X509CertificateElement = default;

                SignatureElement = (XmlElement)XMLtoTransform.FirstChild;
                SignatureID = "Signature" + BrPotpisa;
                KeyInfoID = "KeyInfo" + BrPotpisa;
                SignatureValueID = "SignatureValue" + BrPotpisa;
                SignedPropertiesID = "SignedProperties" + BrPotpisa;
                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureID, ref SignatureElement, XMLtoTransform))
                {
                    return potpisiResponse;
                }
                if (!XMLOperations.NadjiNode("SignedInfo", SignatureElement, ref SignedInfoNode))
                {
                    return potpisiResponse;
                }
                if (SignedInfoNode == null)
                {
                    potpisiResponse.ErrorDescription += PocetniParametri.TXTPoruke[486];
                    return potpisiResponse;
                }

                if (!XMLOperations.DodajNode("ds:KeyInfo", ref SignatureElement, ref KeyInfoElement, XMLtoTransform, SignatureElement.NamespaceURI))
                {
                    return potpisiResponse;
                }
                if (!XMLOperations.DodajAzurirajAtrribute("Id", KeyInfoID, ref KeyInfoElement, XMLtoTransform))
                {
                    return potpisiResponse;
                }

                if (!XMLOperations.DodajNode("ds:X509Data", ref KeyInfoElement, ref X509DataElement, XMLtoTransform, KeyInfoElement.NamespaceURI))
                {
                    return potpisiResponse;
                }
                if (!XMLOperations.DodajNode("ds:X509Certificate", ref X509DataElement, ref X509CertificateElement, XMLtoTransform, X509DataElement.NamespaceURI))
                {
                    return potpisiResponse;
                }
                X509CertificateElement.InnerText = Convert.ToBase64String(SignerCertSaStatusom.cert.RawData);

                XmlElement SignedInfoElement = (XmlElement)SignedInfoNode;
                webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo KeyInfoElement referencu ";
                if (!XMLOperations.DodajXMLReferencu_Exc(KeyInfoElement, "#" + KeyInfoID, ref SignedInfoElement, XMLtoTransform, "", param.HashAlgoritam))
                {
                    return potpisiResponse;
                }

                if (!DodajObjekatElement(ref SignatureElement, XMLtoTransform, VremePotpisaUTC))
                {
                    return potpisiResponse;
                }

                XmlElement SignedPropertiesElement = (XmlElement)SignatureElement.GetElementsByTagName("SignedProperties", "http://uri.etsi.org/01903/v1.3.2#")[0];
                webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo SignedProperties referencu ";
                if (!XMLOperations.DodajXMLReferencu_Exc(SignedPropertiesElement, "#" + SignedPropertiesID, ref SignedInfoElement, XMLtoTransform, "http://uri.etsi.org/01903#SignedProperties", param.HashAlgoritam))
                {
                    return potpisiResponse;
                }
                webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo fajl referencu ";
                webApiXadesStartResponse.AdditionalInfo += " *** Ukupno FileReferences: " + (FileReferences != null ? FileReferences.Count : 0).ToString();

                if (FileReferences != null && FileReferences.Count > 0)
                {
                    foreach (var item in FileReferences)
                    {
                        Referenca refer = (Referenca)item.Item;
                        webApiXadesStartResponse.AdditionalInfo += " *** Dodajemo referencu: URI=" + refer.URI + ", Hash=" + refer.HASH;
                        // The reference is formed from the empty URI and the supplied HASH;
                        // refer.URI appears only in the log text.
                        if (!XMLOperations.DodajContentReferencu("", ref SignedInfoElement, XMLtoTransform, refer.HASH, param.HashAlgoritam))
                        {
                            potpisiResponse.ErrorDescription = "Greška pri dodavanju content reference.";
                            return potpisiResponse;
                        }
                    }
                }
                else
                {
                    webApiXadesStartResponse.AdditionalInfo += " *** UPOZORENJE: FileReferences je prazan!";
                }
                if (!XMLOperations.NadjiNode("SignatureValue", SignatureElement, ref SignatureValueNode))
                {
                    return potpisiResponse;
                }
                XmlElement SignatureValueElement = (XmlElement)SignatureValueNode;

                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureValueID, ref SignatureValueElement, XMLtoTransform))
                {
                    return potpisiResponse;
                }
                // Exclusive canonicalization here matches the CanonicalizationMethod declared by
                // XMLTemplateRSASHA_Exc.
                potpisiResponse.BytesToBeSigned = GetBytesToBeSigned_Exc(ref SignedInfoElement, ref SignatureValueElement);
                potpisiResponse.XMLinProgress = XMLtoTransform;

                if (potpisiResponse.BytesToBeSigned == null || potpisiResponse.BytesToBeSigned.Length == 0)
                {
                    potpisiResponse.ErrorDescription = "BytesToBeSigned je prazan.";
                    return potpisiResponse;
                }
                webApiXadesStartResponse.AdditionalInfo += " *** Uspesno smo zavrsili prvi deo kreiranja XADES potpisa.";
                potpisiResponse.Success=true;
            }
            catch (Exception ex)
            {
                webApiXadesStartResponse.AdditionalInfo = webApiXadesStartResponse.AdditionalInfo + " *** Doslo je do greske u metodi NoviPotpis.Potpisi: " + ex.Message.ToString();
                throw ex;
            }
            return potpisiResponse;
        }
        /// <summary>
        /// Copies SignedInfo into its own XmlDocument, because the transform works on a whole
        /// document. It returns the inclusive canonical bytes, or null when the transform reports
        /// failure.
        /// </summary>
        private byte[] GetBytesToBeSigned(ref XmlElement SignedInfoElement, ref XmlElement SignatureValueElement)
        {
            try
            {
                byte[] TransformedBytes = null;
                var SignedInfoDocument = new XmlDocument();
                SignedInfoDocument.LoadXml(SignedInfoElement.OuterXml);
                if (!Razno.OSAC14NTransformBytes(SignedInfoDocument, ref TransformedBytes))
                {
                    return null;
                }

                return TransformedBytes;
            }
            catch (Exception ex)
            {

                throw ex;
            }
        }
        /// <summary>
        /// Same as GetBytesToBeSigned but with the exclusive transform, for signatures built from
        /// XMLTemplateRSASHA_Exc.
        /// </summary>
        private byte[] GetBytesToBeSigned_Exc(ref XmlElement SignedInfoElement, ref XmlElement SignatureValueElement)
        {
            try
            {
                byte[] TransformedBytes = null;
                var SignedInfoDocument = new XmlDocument();
                SignedInfoDocument.LoadXml(SignedInfoElement.OuterXml);
                if (!Razno.OSAC14NExcTransformBytes(SignedInfoDocument, ref TransformedBytes))
                {
                    return null;
                }

                return TransformedBytes;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Second half of two-step signing. It stores the outside signature value as Base64 in the
        /// in-progress Signature and can add a SHA-512 timestamp under UnsignedProperties. It then
        /// appends a copy to the signatures file at XMLSignatureFilePath, starting an empty
        /// &lt;Signatures&gt; root when the file is absent, and saves it. Failed steps return
        /// Success false with Status "Failed"; exceptions are logged and rethrown.
        /// </summary>
        public PotpisiWebEndResponse PotpisiWebEnd(string BrPotpisa, XmlDocument SignaturesDocumentInProgress, byte[] signatureValue, bool includeTimestamp, string TSA, string XMLSignatureFilePath)
       
        {
            PotpisiWebEndResponse endSigningResponse = new PotpisiWebEndResponse();
            endSigningResponse.Success = false;
            endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Usli smo u metodu PotpisiWebEnd.";
            this.includeTimestamp = includeTimestamp;

            try
            {
                XmlDocument SignaturesDocument = new XmlDocument();
                // The new signature joins the earlier ones that the start countersigned.
                if (File.Exists(XMLSignatureFilePath))
                    SignaturesDocument.Load(XMLSignatureFilePath);
                else
                    SignaturesDocument.LoadXml("<Signatures></Signatures>");
                XmlDocument Doc = SignaturesDocumentInProgress;

                // Doc.FirstChild must be the ds:Signature element; the document PotpisiWebStart
                // returns starts directly with it.
                XmlElement SignatureElement = (XmlElement)Doc.FirstChild;
                XmlNode SignatureValueNode = null;
                if (!XMLOperations.NadjiNode("SignatureValue", SignatureElement, ref SignatureValueNode))
                {
                    endSigningResponse.ErrorDescription = "Nije pronadjen SignatureValue element.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }

                if (SignatureValueNode == null)
                {
                    endSigningResponse.ErrorDescription = "Nije pronadjen SignatureValue element.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }
                XmlElement SignatureValueElement = (XmlElement)SignatureValueNode;
                // Keeps the Id stable: it uses the field from PotpisiWebStart when set, and
                // otherwise the Id already on the element, so a fresh instance rewrites the same
                // value.
                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureValueID ?? SignatureValueElement.GetAttribute("Id"), ref SignatureValueElement, Doc))
                {
                    endSigningResponse.ErrorDescription = "Greska pri dodavanju atributa Id.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }
                signatureBytesForTimeStamping = signatureValue;
                // SignedInfo is left untouched. Only SignatureValue and the unsigned part change
                // from here on, so the outside signature over SignedInfo stays valid.
                SignatureValueNode.InnerText = Convert.ToBase64String(signatureValue);
                endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Postavili smo SignatureValue vrednost.";

                XmlElement UnsignedSignaturePropertiesElement = default;
                XmlNode QualifyingPropertiesNodeSig = null;
                XmlNode ObjectNodeSig = null;
                XmlElement UnsignedPropertiesElement = null;
                XmlElement QualifyingPropertiesElement = null;
                // Runs whenever includeTimestamp is set, using TSA as the authority address.
                if (this.includeTimestamp)
                {
                    XMLOperations.NadjiNode("Object", SignatureElement, ref ObjectNodeSig);
                    XMLOperations.NadjiNode("QualifyingProperties", (XmlElement)ObjectNodeSig, ref QualifyingPropertiesNodeSig);
                    QualifyingPropertiesElement = (XmlElement)QualifyingPropertiesNodeSig;
                    if (!XMLOperations.DodajNode("UnsignedProperties", ref QualifyingPropertiesElement, ref UnsignedPropertiesElement, Doc, QualifyingPropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a UnsignedProperties.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajNode("UnsignedSignatureProperties", ref UnsignedPropertiesElement, ref UnsignedSignaturePropertiesElement, Doc, UnsignedPropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a UnsignedSignatureProperties.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    XmlElement SignatureTimeStampElement = null;
                    XmlElement Canonicalization = null;
                    XmlElement EncapsulatedTimeStampElement = null;
                    if (!XMLOperations.DodajNode("SignatureTimeStamp", ref UnsignedSignaturePropertiesElement, ref SignatureTimeStampElement, Doc, UnsignedSignaturePropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a SignatureTimeStamp.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajNode("ds:CanonicalizationMethod", ref SignatureTimeStampElement, ref Canonicalization, Doc, "http://www.w3.org/2000/09/xmldsig#"))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a ds:CanonicalizationMethod.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajAzurirajAtrribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315", ref Canonicalization, Doc))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno azuriranje atributa Algorithm.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajNode("EncapsulatedTimeStamp", ref SignatureTimeStampElement, ref EncapsulatedTimeStampElement, Doc, UnsignedSignaturePropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a EncapsulatedTimeStamp.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }

                    byte[] nonce = null;
                    byte[] hashedBytes = null;
                    byte[] TransformedBytes = null;

                    var SignatureValueDocument = new XmlDocument();


                    // Canonicalized exactly as Verify does when it recomputes this digest from the
                    // stored element.
                    SignatureValueDocument.LoadXml(SignatureValueElement.OuterXml);
                    if (!Razno.OSAC14NTransformBytes(SignatureValueDocument, ref TransformedBytes))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesan poziv metode OSAC14NTransformBytes.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }

                    using (var inputStream = new MemoryStream(TransformedBytes))
                    {
                        hashedBytes = TimeStamp.DigestUtils.ComputeDigest(inputStream, TimeStamp.Oid.SHA512);
                    }

                    var req = new TimeStamp.Request(hashedBytes, TimeStamp.Oid.SHA512, nonce, null, false, 1);

                    TimeStampToken timestampToken = TimeStampClient.RequestTimeStampToken(TSA, req, null);
                    
                    EncapsulatedTimeStampElement.InnerText = Convert.ToBase64String(timestampToken.timeStampToken.GetEncoded());
                }
                this.SignatureElement = SignatureElement;
                // Appended as the last child of the root, after any signatures already in the
                // file.
                SignaturesDocument.DocumentElement.AppendChild(SignaturesDocument.ImportNode(this.SignatureElement, true));
                SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju ";
                SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode SnimiXMLFajl ";
                // The whole document is written through SnimiXMLFajl. A false return reports
                // failure even though the in-memory document is complete.
                if (!XMLOperations.SnimiXMLFajl(XMLSignatureFilePath, SignaturesDocument))
                {
                    endSigningResponse.ErrorDescription = "Neuspesno snimanje XML fajla sa potpisom.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }

                endSigningResponse.AdditionalInfo += " *** Uspesno smo zavrsili kreiranje XADES potpisa.";
                endSigningResponse.ErrorDescription = "";
                endSigningResponse.Status = "Successs";
                endSigningResponse.Success = true;
                return endSigningResponse;
            }
            catch (Exception ex)
            {
                endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Doslo je do greske u metodi NoviPotpis.Potpisi: " + ex.Message.ToString();
                throw ex;
            }
        }


        /// <summary>
        /// Finishes PotpisiWebStartXml. It sets SignatureValueID from BrPotpisa, fills the
        /// signature value and adds a timestamp only when includeTimestamp is set and TSA is
        /// non-empty. It returns SignedXmlContent, a fresh &lt;Signatures&gt; root holding just
        /// this signature; no file is read or written. Exceptions set Status and ErrorDescription,
        /// are logged and rethrown.
        /// </summary>
        public PotpisiWebEndResponse PotpisiWebEndXml(string BrPotpisa, XmlDocument SignaturesDocumentInProgress, byte[] signatureValue, bool includeTimestamp, string TSA)
        {
            PotpisiWebEndResponse endSigningResponse = new PotpisiWebEndResponse();
            endSigningResponse.Success = false;
            endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Usli smo u metodu PotpisiWebEndXml.";
            this.includeTimestamp = includeTimestamp;

            try
            {
                XmlDocument SignaturesDocument = new XmlDocument();
                SignaturesDocument.LoadXml("<Signatures></Signatures>");
                XmlDocument Doc = SignaturesDocumentInProgress;

                XmlElement SignatureElement = (XmlElement)Doc.FirstChild;
                XmlNode SignatureValueNode = null;
                if (!XMLOperations.NadjiNode("SignatureValue", SignatureElement, ref SignatureValueNode))
                {
                    endSigningResponse.ErrorDescription = "Nije pronadjen SignatureValue element.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }

                if (SignatureValueNode == null)
                {
                    endSigningResponse.ErrorDescription = "Nije pronadjen SignatureValue element.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }
                XmlElement SignatureValueElement = (XmlElement)SignatureValueNode;
                // With BrPotpisa "3" the Id becomes SignatureValue3, the same Id
                // PotpisiWebStartXml gave the element for that number.
                SignatureValueID = "SignatureValue" + BrPotpisa;
                if (!XMLOperations.DodajAzurirajAtrribute("Id", SignatureValueID, ref SignatureValueElement, Doc))
                {
                    endSigningResponse.ErrorDescription = "Greska pri dodavanju atributa Id.";
                    endSigningResponse.Status = "Failed";
                    return endSigningResponse;
                }
                signatureBytesForTimeStamping = signatureValue;
                SignatureValueNode.InnerText = Convert.ToBase64String(signatureValue);
                endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Postavili smo SignatureValue vrednost.";

                XmlElement UnsignedSignaturePropertiesElement = default;
                XmlNode QualifyingPropertiesNodeSig = null;
                XmlNode ObjectNodeSig = null;
                XmlElement UnsignedPropertiesElement = null;
                XmlElement QualifyingPropertiesElement = null;
                // An empty TSA skips the timestamp even when includeTimestamp is true.
                if (this.includeTimestamp && !String.IsNullOrEmpty(TSA))
                {
                    endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Dodajemo timestamp.";
                    XMLOperations.NadjiNode("Object", SignatureElement, ref ObjectNodeSig);
                    XMLOperations.NadjiNode("QualifyingProperties", (XmlElement)ObjectNodeSig, ref QualifyingPropertiesNodeSig);
                    QualifyingPropertiesElement = (XmlElement)QualifyingPropertiesNodeSig;
                    if (!XMLOperations.DodajNode("UnsignedProperties", ref QualifyingPropertiesElement, ref UnsignedPropertiesElement, Doc, QualifyingPropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a UnsignedProperties.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajNode("UnsignedSignatureProperties", ref UnsignedPropertiesElement, ref UnsignedSignaturePropertiesElement, Doc, UnsignedPropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a UnsignedSignatureProperties.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    XmlElement SignatureTimeStampElement = null;
                    XmlElement Canonicalization = null;
                    XmlElement EncapsulatedTimeStampElement = null;
                    if (!XMLOperations.DodajNode("SignatureTimeStamp", ref UnsignedSignaturePropertiesElement, ref SignatureTimeStampElement, Doc, UnsignedSignaturePropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a SignatureTimeStamp.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajNode("ds:CanonicalizationMethod", ref SignatureTimeStampElement, ref Canonicalization, Doc, "http://www.w3.org/2000/09/xmldsig#"))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a ds:CanonicalizationMethod.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajAzurirajAtrribute("Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315", ref Canonicalization, Doc))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno azuriranje atributa Algorithm.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }
                    if (!XMLOperations.DodajNode("EncapsulatedTimeStamp", ref SignatureTimeStampElement, ref EncapsulatedTimeStampElement, Doc, UnsignedSignaturePropertiesElement.NamespaceURI))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesno dodavanje node-a EncapsulatedTimeStamp.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }

                    byte[] nonce = null;
                    byte[] hashedBytes = null;
                    byte[] TransformedBytes = null;

                    var SignatureValueDocument = new XmlDocument();
                    SignatureValueDocument.LoadXml(SignatureValueElement.OuterXml);
                    if (!Razno.OSAC14NTransformBytes(SignatureValueDocument, ref TransformedBytes))
                    {
                        endSigningResponse.ErrorDescription = "Neuspesan poziv metode OSAC14NTransformBytes.";
                        endSigningResponse.Status = "Failed";
                        return endSigningResponse;
                    }

                    using (var inputStream = new MemoryStream(TransformedBytes))
                    {
                        hashedBytes = TimeStamp.DigestUtils.ComputeDigest(inputStream, TimeStamp.Oid.SHA512);
                    }

                    var req = new TimeStamp.Request(hashedBytes, TimeStamp.Oid.SHA512, nonce, null, false, 1);

                    TimeStampToken timestampToken = TimeStampClient.RequestTimeStampToken(TSA, req, null);

                    EncapsulatedTimeStampElement.InnerText = Convert.ToBase64String(timestampToken.timeStampToken.GetEncoded());
                }
                this.SignatureElement = SignatureElement;
                SignaturesDocument.DocumentElement.AppendChild(SignaturesDocument.ImportNode(this.SignatureElement, true));
                // The serialized <Signatures> document is the result; nothing is saved here.
                endSigningResponse.SignedXmlContent = SignaturesDocument.OuterXml;

                endSigningResponse.AdditionalInfo +=" *** Uspesno smo zavrsili kreiranje XADES potpisa. XML length: " + endSigningResponse.SignedXmlContent.Length.ToString();
                endSigningResponse.ErrorDescription = "";
                endSigningResponse.Status = "Success";
                endSigningResponse.Success = true;
                return endSigningResponse;
            }
            catch (Exception ex)
            {
                endSigningResponse.ErrorDescription = ex.Message;
                endSigningResponse.Status = "Failed";
                endSigningResponse.AdditionalInfo = endSigningResponse.AdditionalInfo + " *** Doslo je do greske u metodi PotpisiWebEndXml: " + ex.Message.ToString();
                throw ex;
            }
        }

        #endregion
    }

}
