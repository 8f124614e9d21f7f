/*
 * Signs and verifies XML with enveloped W3C XML signatures, using a certificate taken from a
 * certificate store. DigitalSignController reads the store location, subject and optional serial
 * number from its DigitalSignControllerSetting. GetSignedXmlString parses the text, finds the
 * certificate, signs the document and returns it as a string. VerifyXmlFile reads a file, checks
 * its first Signature element against the certificate carried in that signature's KeyInfo, and
 * reports every failure as false.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Text; 
using System.Security.Cryptography; 
using System.Security.Cryptography.X509Certificates; 
using System.Security.Cryptography.Xml; 
using System.Xml; 
using Newtonsoft.Json; 

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class SigningUtilities
    {
        /// <summary>
        /// DigitalSignController reads these values on each call rather than copying them, so
        /// changing them later changes which store and certificate are used.
        /// </summary>
        public class DigitalSignControllerSetting
        {
            public string CertificateStoreLocation { get; set; }
            public string CertificateSubject { get; set; }
            public string CertificateSerialNumber { get; set; }
        }
        public class DigitalSignController
        {
            public DigitalSignControllerSetting Setting { get; set; }
            public DigitalSignController(DigitalSignControllerSetting setting)
            {
                this.Setting = setting;
            }

            public string GetSignedXmlString(string xml)
            {
                XmlDocument xmlDoc = GetXmlDoc(xml);

                return GetSignedXmlString(xmlDoc);
            }

            /// <summary>
            /// Strips a leading UTF-8 byte order mark, which appears as the single character U+FEFF
            /// once the bytes are decoded to text, before LoadXml parses the rest. Malformed XML
            /// makes LoadXml throw XmlException.
            /// </summary>
            public XmlDocument GetXmlDoc(string xml)
            {
                var preamble = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());
                if (xml.StartsWith(preamble, StringComparison.Ordinal))
                {
                    xml = xml.Remove(0, preamble.Length);
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                return xmlDoc;
            }

            /// <summary>
            /// Certificate lookup and signing each rethrow their exceptions. A missing certificate
            /// becomes an exception rather than a null result.
            /// </summary>
            public string GetSignedXmlString(XmlDocument xmlDoc)
            {
                string signedXmlText = null;
                X509Certificate2 cert;

                try
                {
                    cert = GetX509Certificate();

                    if (cert == null)
                    {
                        throw new Exception("Digitalni sertifikat nije pronadjen.");
                    }
                }
                catch (Exception exc)
                {
                    throw exc;
                }

                try
                {
                    signedXmlText = SignXmlWithCertificate(xmlDoc, cert);
                }
                catch (Exception exc)
                {
                    throw exc;
                }

                return signedXmlText;
            }

            /// <summary>
            /// new X509Store(location) opens the personal (My) store of that location.
            /// </summary>
            public X509Certificate2 GetX509Certificate()
            {
                X509Store store = GetX509Store();

                return GetX509Certificate(store, Setting.CertificateSubject);
            }

            /// <summary>
            /// Returns the first match in store enumeration order, or null if none matches. The
            /// subject test is a case-insensitive substring, so the setting "cn=test" matches the
            /// subject "CN=Test Signer, O=Org". When a serial number is set, it must equal the
            /// certificate's hex serial, ignoring case. A null subject throws.
            /// </summary>
            public X509Certificate2 GetX509Certificate(X509Store store, string certificateSubject)
            {
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2 certificate = null;

                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 currentCertificate = enumerator.Current;

                    // A configured serial number picks the one certificate among those whose subject matches.
                    if (currentCertificate.Subject.ToLower().Contains(certificateSubject.ToLower())
                        && (string.IsNullOrEmpty(Setting.CertificateSerialNumber) || currentCertificate.SerialNumber.Equals(Setting.CertificateSerialNumber, StringComparison.OrdinalIgnoreCase)))
                    {
                        certificate = currentCertificate;
                        break;
                    }
                }

                return certificate;
            }

            /// <summary>
            /// Both tests are case-insensitive substrings, so a partial serial such as "1b" matches
            /// any certificate whose serial contains it. The first such certificate in store order
            /// wins.
            /// </summary>
            public X509Certificate2 GetX509Certificate(X509Store store, string issuerName, string serialNumber)
            {
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2 certificate = null;

                X509Certificate2Enumerator enumerator = store.Certificates.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    X509Certificate2 currentCertificate = enumerator.Current;

                    if (currentCertificate.Issuer.ToLower().Contains(issuerName.ToLower()) && currentCertificate.SerialNumber.ToLower().Contains(serialNumber.ToLower()))
                    {
                        certificate = currentCertificate;
                        break;
                    }
                }

                return certificate;
            }

            public X509Store GetX509Store()
            {
                return new X509Store(GetStoreLocation());
            }

            /// <summary>
            /// Matching is exact and case-sensitive: "currentuser", null or any other value falls
            /// back to CurrentUser.
            /// </summary>
            public StoreLocation GetStoreLocation()
            {
                if (Setting.CertificateStoreLocation == "CurrentUser")
                {
                    return StoreLocation.CurrentUser;
                }

                if (Setting.CertificateStoreLocation == "LocalMachine")
                {
                    return StoreLocation.LocalMachine;
                }

                // Default value
                return StoreLocation.CurrentUser;
            }

            /// <summary>
            /// Needs a certificate whose private key is accessible. The empty reference URI covers
            /// the whole document. The enveloped transform leaves the Signature element out of the
            /// digest so it can be inserted afterwards, and C14N canonicalizes the content before
            /// hashing.
            /// </summary>
            public string SignXmlWithCertificate(XmlDocument document, X509Certificate2 cert)
            {
                SignedXml signedXml = new SignedXml(document)
                {
                    SigningKey = cert.PrivateKey
                };

                Reference reference = new Reference();
                reference.Uri = "";

                XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform(true);
                reference.AddTransform(env);
                XmlDsigC14NTransform c14 = new XmlDsigC14NTransform();
                reference.AddTransform(c14);

                KeyInfo keyInfo = new KeyInfo();
                KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data(cert);
                KeyInfoName keyInfoSigningNameClauseData = new KeyInfoName();
                keyInfoSigningNameClauseData.Value = "Public key of certificate";
                // RSAKeyValue writes only the public modulus and exponent. KeyInfo therefore
                // carries the name clause, the RSA public key and the certificate, in that order.
                RSAKeyValue rsaKeyValue = new RSAKeyValue(cert.GetRSAPrivateKey());
                keyInfo.AddClause(keyInfoSigningNameClauseData);
                keyInfo.AddClause(rsaKeyValue);
                keyInfo.AddClause(keyInfoX509Data);

                signedXml.KeyInfo = keyInfo;

                signedXml.AddReference(reference);
                signedXml.ComputeSignature();

                XmlElement signature = signedXml.GetXml();
                // The signature becomes the last child of the root element. The passed document
                // itself is changed, so callers holding it see the signed version.
                document.DocumentElement.AppendChild(document.ImportNode(signature, true));

                return document.OuterXml;
            }

            /// <summary>
            /// Every failure ends as false after the exception is written to the console. That
            /// includes a missing file, malformed XML, or a document with no Signature element,
            /// where nodeList[0] is null and LoadXml throws.
            /// </summary>
            public bool VerifyXmlFile(String Name)
            {
                try
                {
                    // Check arguments.
                    if (Name == null)
                        throw new ArgumentNullException("Name");

                    // Create a new XML document.
                    XmlDocument xmlDocument = new XmlDocument();

                    // Preserve white spaces in the document.
                    xmlDocument.PreserveWhitespace = true;

                    // Load the passed XML file using it's name.
                    xmlDocument.Load(Name);

                    // Create a new SignedXml object and pass it the XML document class.
                    SignedXml signedXml = new SignedXml(xmlDocument);

                    // Find the "Signature" node and create a new XmlNodeList object.
                    XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");

                    // Load the signature node.
                    signedXml.LoadXml((XmlElement)nodeList[0]);

                    // Find the signer's certificate in the KeyInfo element.
                    X509Certificate2 signingCertificate = null;
                    // Only the first X509Data clause that holds at least one certificate is used;
                    // a signature without one returns false.
                    foreach (KeyInfoClause clause in signedXml.KeyInfo)
                    {
                        KeyInfoX509Data x509Data = clause as KeyInfoX509Data;
                        if (x509Data != null && x509Data.Certificates != null && x509Data.Certificates.Count > 0)
                        {
                            signingCertificate = x509Data.Certificates[0] as X509Certificate2;
                            break;
                        }
                    }

                    // Passing false to CheckSignature also validates the certificate, so a correct
                    // signature made with an untrusted or expired certificate still returns false.
                    if (signingCertificate == null)
                        return false;

                    // Check the signature and the certificate chain and return the result.
                    return signedXml.CheckSignature(signingCertificate, false);
                }
                catch (Exception exc)
                {
                    Console.Write("Error:" + exc);
                    return false;
                }
            }
        }
    }
}
