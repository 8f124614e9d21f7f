// Stand-in for DevExpress (DevExpress.Office.DigitalSignatures.DocumentSigner), written from this
// repository's callers only. No package served here signs Office (OPC) packages, so this is a plain
// stand-in: the signed copy is the source package plus one part, _xmlsignatures/sigN.xml, holding an
// enveloping XML signature (System.Security.Cryptography.Xml) over a ds:Manifest with the digest of
// every part of the source, with the signing time, comments, claimed roles and commitment type as
// signed properties. It is not the full OPC signature (no origin part or relationships).

using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace DevExpress.Office.DigitalSignatures
{
    /// <summary>The commitment a signer states (XAdES CommitmentTypeIndication).</summary>
    public enum CommitmentType
    {
        /// <summary>The signer approves the content (ETSI ProofOfApproval).</summary>
        ProofOfApproval,
    }

    /// <summary>How to sign: the certificate (with its private RSA key) and the digest algorithm.</summary>
    public class SignatureOptions
    {
        public X509Certificate2 Certificate { get; set; }
        public HashAlgorithmType DigestMethod { get; set; } = HashAlgorithmType.SHA256;
    }

    /// <summary>What the signature states besides the content.</summary>
    public class SignatureInfo
    {
        /// <summary>The stated commitment; null states none.</summary>
        public CommitmentType? CommitmentType { get; set; }

        /// <summary>The signing time; when left at its default, the time of signing. Unspecified kind counts as UTC.</summary>
        public DateTime Time { get; set; }

        public IList<string> ClaimedRoles { get; } = new List<string>();
        public string Comments { get; set; }
    }

    /// <summary>Signs an Office document (a zip package) into a copy.</summary>
    public class DocumentSigner
    {
        private const string SignatureFolder = "_xmlsignatures/";
        private const string Dsig = SignedXml.XmlDsigNamespaceUrl;
        private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
        private const string Mdssi = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        private const string OfficeDigsig = "http://schemas.microsoft.com/office/2006/digsig";
        private const string ObjectType = "http://www.w3.org/2000/09/xmldsig#Object";

        /// <summary>
        /// Writes <paramref name="destinationPath"/> as the package at <paramref name="sourcePath"/>
        /// plus a signature part over all of its parts. Both paths may be the same file.
        /// </summary>
        public void Sign(string sourcePath, string destinationPath, SignatureOptions options, SignatureInfo info)
        {
            if (options?.Certificate == null)
                throw new ArgumentException("The options name no certificate.", nameof(options));
            info ??= new SignatureInfo();
            using RSA key = options.Certificate.GetRSAPrivateKey()
                ?? throw new InvalidOperationException("The certificate has no private RSA key to sign with.");

            var package = new MemoryStream();
            using (FileStream source = File.OpenRead(sourcePath))
                source.CopyTo(package);
            using (var archive = new ZipArchive(package, ZipArchiveMode.Update, leaveOpen: true))
            {
                var parts = new List<(string Name, byte[] Digest)>();
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => !e.FullName.EndsWith('/')).OrderBy(e => e.FullName, StringComparer.Ordinal))
                {
                    using Stream data = entry.Open();
                    parts.Add((entry.FullName, HashAlgorithms.Hash(options.DigestMethod, data)));
                }
                int number = 1;
                while (archive.GetEntry($"{SignatureFolder}sig{number}.xml") != null)
                    number++;

                XmlDocument signature = BuildSignature(parts, options, info, key);
                ZipArchiveEntry part = archive.CreateEntry($"{SignatureFolder}sig{number}.xml", CompressionLevel.Optimal);
                using Stream output = part.Open();
                using var writer = XmlWriter.Create(output, new XmlWriterSettings { Encoding = new System.Text.UTF8Encoding(false) });
                signature.Save(writer);
            }
            File.WriteAllBytes(destinationPath, package.ToArray());
        }

        private static XmlDocument BuildSignature(List<(string Name, byte[] Digest)> parts, SignatureOptions options,
            SignatureInfo info, RSA key)
        {
            X509Certificate2 certificate = options.Certificate;
            string digestUri = DigestUri(options.DigestMethod);
            DateTime time = info.Time == default ? DateTime.UtcNow
                : info.Time.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(info.Time, DateTimeKind.Utc)
                : info.Time.ToUniversalTime();
            string timeText = time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

            var doc = new XmlDocument { PreserveWhitespace = true };
            XmlElement E(string ns, string qualifiedName, string text = null)
            {
                XmlElement element = doc.CreateElement(qualifiedName, ns);
                if (text != null)
                    element.InnerText = text;
                return element;
            }
            XmlElement Add(XmlElement parent, XmlElement child)
            {
                parent.AppendChild(child);
                return child;
            }

            // The package object: a Manifest with the digest of every part, and the signing time.
            XmlElement manifest = E(Dsig, "Manifest");
            foreach ((string name, byte[] digest) in parts)
            {
                XmlElement reference = Add(manifest, E(Dsig, "Reference"));
                reference.SetAttribute("URI", "/" + name);
                Add(reference, E(Dsig, "DigestMethod")).SetAttribute("Algorithm", digestUri);
                Add(reference, E(Dsig, "DigestValue", Convert.ToBase64String(digest)));
            }
            XmlElement timeProperties = E(Dsig, "SignatureProperties");
            XmlElement timeProperty = Add(timeProperties, E(Dsig, "SignatureProperty"));
            timeProperty.SetAttribute("Id", "idSignatureTime");
            timeProperty.SetAttribute("Target", "#idPackageSignature");
            XmlElement signatureTime = Add(timeProperty, E(Mdssi, "mdssi:SignatureTime"));
            Add(signatureTime, E(Mdssi, "mdssi:Format", "YYYY-MM-DDThh:mm:ssTZD"));
            Add(signatureTime, E(Mdssi, "mdssi:Value", timeText));

            // The Office object: the comments.
            XmlElement officeProperties = E(Dsig, "SignatureProperties");
            XmlElement officeProperty = Add(officeProperties, E(Dsig, "SignatureProperty"));
            officeProperty.SetAttribute("Id", "idOfficeV1Details");
            officeProperty.SetAttribute("Target", "#idPackageSignature");
            XmlElement officeInfo = Add(officeProperty, E(OfficeDigsig, "SignatureInfoV1"));
            Add(officeInfo, E(OfficeDigsig, "SignatureComments", info.Comments ?? string.Empty));

            // The XAdES object: signing time, signing certificate, claimed roles, commitment.
            XmlElement qualifying = E(Xades, "xd:QualifyingProperties");
            qualifying.SetAttribute("Target", "#idPackageSignature");
            XmlElement signed = Add(qualifying, E(Xades, "xd:SignedProperties"));
            signed.SetAttribute("Id", "idSignedProperties");
            XmlElement signatureProperties = Add(signed, E(Xades, "xd:SignedSignatureProperties"));
            Add(signatureProperties, E(Xades, "xd:SigningTime", timeText));
            XmlElement cert = Add(Add(signatureProperties, E(Xades, "xd:SigningCertificate")), E(Xades, "xd:Cert"));
            XmlElement certDigest = Add(cert, E(Xades, "xd:CertDigest"));
            Add(certDigest, E(Dsig, "DigestMethod")).SetAttribute("Algorithm", digestUri);
            Add(certDigest, E(Dsig, "DigestValue", Convert.ToBase64String(HashAlgorithms.Hash(options.DigestMethod, certificate.RawData))));
            XmlElement issuerSerial = Add(cert, E(Xades, "xd:IssuerSerial"));
            Add(issuerSerial, E(Dsig, "X509IssuerName", certificate.Issuer));
            Add(issuerSerial, E(Dsig, "X509SerialNumber",
                new System.Numerics.BigInteger(Convert.FromHexString(certificate.SerialNumber), isUnsigned: true, isBigEndian: true).ToString()));
            if (info.ClaimedRoles.Count > 0)
            {
                XmlElement roles = Add(Add(signatureProperties, E(Xades, "xd:SignerRole")), E(Xades, "xd:ClaimedRoles"));
                foreach (string role in info.ClaimedRoles)
                    Add(roles, E(Xades, "xd:ClaimedRole", role));
            }
            if (info.CommitmentType is CommitmentType commitment)
            {
                XmlElement indication = Add(Add(signed, E(Xades, "xd:SignedDataObjectProperties")), E(Xades, "xd:CommitmentTypeIndication"));
                XmlElement id = Add(indication, E(Xades, "xd:CommitmentTypeId"));
                Add(id, E(Xades, "xd:Identifier", commitment switch
                {
                    _ => "http://uri.etsi.org/01903/v1.2.2#ProofOfApproval",
                }));
                Add(indication, E(Xades, "xd:AllSignedDataObjects"));
            }

            var signedXml = new SignedXml { SigningKey = key };
            signedXml.Signature.Id = "idPackageSignature";
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = SignatureUri(options.DigestMethod);
            foreach ((string id, XmlElement[] content) in new[]
                     {
                         ("idPackageObject", new[] { manifest, timeProperties }),
                         ("idOfficeObject", new[] { officeProperties }),
                         ("idXadesObject", new[] { qualifying }),
                     })
            {
                var holder = E(Dsig, "Holder");
                foreach (XmlElement element in content)
                    holder.AppendChild(element);
                signedXml.AddObject(new DataObject { Id = id, Data = holder.ChildNodes });
                signedXml.AddReference(new Reference("#" + id) { Type = ObjectType, DigestMethod = digestUri });
            }
            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();

            var result = new XmlDocument { PreserveWhitespace = true };
            result.AppendChild(result.CreateXmlDeclaration("1.0", "UTF-8", null));
            result.AppendChild(result.ImportNode(signedXml.GetXml(), true));
            return result;
        }

        private static string DigestUri(HashAlgorithmType type) => type switch
        {
            HashAlgorithmType.SHA1 => SignedXml.XmlDsigSHA1Url,
            HashAlgorithmType.SHA384 => SignedXml.XmlDsigSHA384Url,
            HashAlgorithmType.SHA512 => SignedXml.XmlDsigSHA512Url,
            _ => SignedXml.XmlDsigSHA256Url,
        };

        private static string SignatureUri(HashAlgorithmType type) => type switch
        {
            HashAlgorithmType.SHA1 => SignedXml.XmlDsigRSASHA1Url,
            HashAlgorithmType.SHA384 => SignedXml.XmlDsigRSASHA384Url,
            HashAlgorithmType.SHA512 => SignedXml.XmlDsigRSASHA512Url,
            _ => SignedXml.XmlDsigRSASHA256Url,
        };
    }
}
