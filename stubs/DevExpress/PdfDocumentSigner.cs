// Stand-in for DevExpress (DevExpress.Pdf.PdfDocumentSigner), written from this repository's callers
// only. The PDF work is done by iTextSharp.LGPLv2.Core: every save is an incremental update
// (PdfStamper in append mode), so the signatures already in the file keep verifying.

using System.Globalization;
using System.Security.Cryptography;
using DevExpress.Office.DigitalSignatures;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using ItextTsaClient = iTextSharp.text.pdf.ITsaClient;
using ITsaClient = DevExpress.Office.Tsp.ITsaClient;

namespace DevExpress.Pdf
{
    /// <summary>
    /// Signs a PDF file and reads its signatures. The file is read whole when the signer is made,
    /// so it may be overwritten while the signer is still open. Changes (cleared fields, DSS
    /// entries) wait for the next <c>SaveDocument</c>, which writes them in one incremental update.
    /// </summary>
    public class PdfDocumentSigner : IDisposable
    {
        private static readonly PdfName DocTimeStamp = new PdfName("DocTimeStamp");
        private static readonly PdfName EtsiRfc3161 = new PdfName("ETSI.RFC3161");

        private byte[] document;
        private readonly List<string> fieldsToClear = new List<string>();
        private readonly List<Dss.Entry> dssToAdd = new List<Dss.Entry>();

        public PdfDocumentSigner(string fileName)
        {
            document = File.ReadAllBytes(fileName);
            // Fails here, not at the first use, when the file is no PDF.
            using var reader = new PdfReader(document);
        }

        /// <summary>An entry for each signed signature field (document timestamps too), in signing order.</summary>
        public IList<PdfSignatureInfo> GetSignatureInfo()
        {
            var result = new List<PdfSignatureInfo>();
            using var reader = new PdfReader(document);
            AcroFields fields = reader.AcroFields;
            foreach (string name in fields.GetSignatureNames())
            {
                PdfDictionary signature = fields.GetSignatureDictionary(name);
                CmsSignedData cms = ReadCms(signature);
                var info = new PdfSignatureInfo
                {
                    SignerName = Text(signature, PdfName.Name),
                    ContactInfo = Text(signature, PdfName.Contactinfo),
                    SigningTime = ParsePdfDate(signature.GetAsString(PdfName.M)?.ToString()),
                };
                if (IsDocumentTimestamp(signature))
                {
                    if (info.SigningTime == null && cms != null)
                        info.SigningTime = new TimeStampToken(cms).TimeStampInfo.GenTime;
                }
                else if (info.SignerName == null && cms != null)
                {
                    info.SignerName = CommonName(SignerCertificate(cms));
                }
                result.Add(info);
            }
            return result;
        }

        /// <summary>
        /// The signature fields' names: the signed ones in signing order, then, when
        /// <paramref name="includeUnsigned"/>, the empty ones.
        /// </summary>
        public IList<string> GetSignatureFieldNames(bool includeUnsigned)
        {
            using var reader = new PdfReader(document);
            var names = new List<string>(reader.AcroFields.GetSignatureNames());
            if (includeUnsigned)
                names.AddRange(reader.AcroFields.GetBlankSignatureNames());
            return names;
        }

        /// <summary>Removes the signature from the named field when the document is next saved; the field stays, empty.</summary>
        public void ClearSignatureField(string fieldName)
        {
            if (fieldName == null)
                throw new ArgumentNullException(nameof(fieldName));
            using var reader = new PdfReader(document);
            if (!reader.AcroFields.GetSignatureNames().Contains(fieldName))
                throw new ArgumentException($"There is no signed signature field named '{fieldName}'.", nameof(fieldName));
            fieldsToClear.Add(fieldName);
        }

        /// <summary>
        /// Collects, for the next save, a DSS entry for the signature in <paramref name="signatureFieldName"/>:
        /// its certificate chain (built with the store provider's certificates and the ones in the
        /// signature), and the OCSP answers and CRLs the clients can fetch for the chain.
        /// </summary>
        public void AddToDss(string signatureFieldName, CrlClient crlClient, OcspClient ocspClient,
            CertificateStoreProvider certificateStoreProvider)
        {
            using var reader = new PdfReader(document);
            PdfDictionary signature = reader.AcroFields.GetSignatureDictionary(signatureFieldName)
                ?? throw new ArgumentException($"There is no signed signature field named '{signatureFieldName}'.",
                    nameof(signatureFieldName));
            CmsSignedData cms = ReadCms(signature) ?? throw new InvalidOperationException(
                $"The signature in '{signatureFieldName}' is not a CMS signature.");
            BcCertificate signer = SignerCertificate(cms)
                ?? throw new InvalidOperationException($"The signature in '{signatureFieldName}' holds no signer certificate.");
            List<BcCertificate> embedded = cms.GetCertificates().EnumerateMatches(null).ToList();
            IList<BcCertificate> chain = certificateStoreProvider != null
                ? certificateStoreProvider.GetChain(signer, embedded)
                : Chains.Build(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(signer.GetEncoded()));

            Dss.Entry entry = Dss.Collect(chain, ocspClient, crlClient);
            entry.VriKey = Convert.ToHexString(SHA1.HashData(signature.GetAsString(PdfName.Contents).GetOriginalBytes()));
            dssToAdd.Add(entry);
        }

        /// <summary>Writes the document with the waiting changes (as an incremental update when there are any).</summary>
        public void SaveDocument(Stream stream)
        {
            if (fieldsToClear.Count > 0 || dssToAdd.Count > 0)
            {
                using var reader = new PdfReader(document);
                var output = new MemoryStream();
                var stamper = new PdfStamper(reader, output, '\0', true);
                ApplyWaitingChanges(stamper, null, signing: false);
                stamper.Close();
                document = output.ToArray();
            }
            stream.Write(document, 0, document.Length);
        }

        /// <summary>
        /// Writes the document with the waiting changes and one more signature, in one incremental
        /// update. The new signature covers the whole file as written.
        /// </summary>
        public void SaveDocument(Stream stream, PdfSignatureBuilder signature)
        {
            if (signature == null)
                throw new ArgumentNullException(nameof(signature));
            using var reader = new PdfReader(document);
            var output = new MemoryStream();
            PdfStamper stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
            PdfSignatureAppearance appearance = stamper.SignatureAppearance;
            appearance.SignDate = DateTime.Now;
            appearance.Reason = signature.Reason;
            appearance.Location = signature.Location;
            appearance.Contact = signature.ContactInfo;
            appearance.SignatureEvent = new SignatureDictionaryEntries(signature.Name);
            // Only the n2 layer, as Acrobat 6 and later want: no "validity unknown" mark or text.
            appearance.Acro6Layers = true;
            PlaceField(appearance, signature, reader);

            if (signature.Signer != null)
            {
                SignCms(stamper, signature.Signer);
            }
            else
            {
                ApplyWaitingChanges(stamper, null, signing: true);
                MakeSignature.SignExternalContainer(appearance,
                    new DocumentTimestampContainer(signature.TimeStamp.TsaClient), 16384);
            }

            document = output.ToArray();
            fieldsToClear.Clear();
            dssToAdd.Clear();
            stream.Write(document, 0, document.Length);
        }

        public void Dispose()
        {
            fieldsToClear.Clear();
            dssToAdd.Clear();
        }

        private void SignCms(PdfStamper stamper, Pkcs7Signer signer)
        {
            IList<BcCertificate> chain = Chains.Build(signer.Certificate);
            BcCertificate issuer = chain.Count > 1 ? chain[1] : null;
            byte[] ocsp = signer.OcspClient?.GetResponse(chain[0], issuer);

            // iTextSharp 3.8.1 signs CRLs handed to MakeSignature but leaves them out of the CMS it
            // writes, which breaks the signature; the CRLs therefore go to the DSS of this revision.
            Dss.Entry crls = null;
            if (signer.CrlClient != null)
            {
                crls = new Dss.Entry();
                foreach (BcCertificate certificate in chain.Where(c => !Chains.IsSelfIssued(c)))
                    crls.Crls.AddRange(signer.CrlClient.GetCrls(certificate));
                if (crls.Crls.Count == 0)
                    crls = null;
            }
            ApplyWaitingChanges(stamper, crls, signing: true);

            int estimate = 8192 + chain.Sum(c => c.GetEncoded().Length) + (ocsp?.Length ?? 0)
                           + (signer.TsaClient != null ? 16384 : 0);
            MakeSignature.SignDetached(stamper.SignatureAppearance,
                new X509Certificate2Signature(signer.Certificate, HashAlgorithms.ITextName(signer.HashAlgorithm)),
                chain,
                null,
                ocsp != null ? new FetchedOcsp(ocsp) : null,
                signer.TsaClient != null ? new SignatureTimestamp(signer.TsaClient) : null,
                estimate,
                signer.Profile switch
                {
                    PdfSignatureProfile.PAdES_BES => CryptoStandard.Cades,
                    _ => throw new NotSupportedException($"Signature profile {signer.Profile} is not supported."),
                });
        }

        private static void PlaceField(PdfSignatureAppearance appearance, PdfSignatureBuilder signature, PdfReader reader)
        {
            PdfSignatureFieldInfo field = signature.FieldInfo;
            if (field == null)
            {
                appearance.SetVisibleSignature(new Rectangle(0, 0, 0, 0), 1, null);
                return;
            }
            PdfRectangle bounds = field.SignatureBounds
                ?? throw new InvalidOperationException("The signature field's SignatureBounds are not set.");
            if (field.PageNumber > reader.NumberOfPages)
                throw new ArgumentOutOfRangeException(nameof(signature),
                    $"The document has {reader.NumberOfPages} pages; page {field.PageNumber} does not exist.");
            appearance.SetVisibleSignature(
                new Rectangle((float)bounds.Left, (float)bounds.Bottom, (float)bounds.Right, (float)bounds.Top),
                field.PageNumber, null);
            if (signature.ImageData != null && bounds.Width > 0 && bounds.Height > 0)
            {
                // Drawing layer 2 ourselves replaces iTextSharp's default text with the image,
                // scaled to fit and centred.
                Image image = Image.GetInstance(signature.ImageData);
                float width = (float)bounds.Width, height = (float)bounds.Height;
                image.ScaleToFit(width, height);
                image.SetAbsolutePosition((width - image.ScaledWidth) / 2, (height - image.ScaledHeight) / 2);
                appearance.GetLayer(2).AddImage(image);
            }
        }

        /// <summary>Writes the cleared fields and the DSS entries into the update <paramref name="stamper"/> makes.</summary>
        private void ApplyWaitingChanges(PdfStamper stamper, Dss.Entry extra, bool signing)
        {
            AcroFields fields = stamper.AcroFields;
            foreach (string name in fieldsToClear.Distinct())
            {
                AcroFields.Item item = fields.GetFieldItem(name);
                if (item == null)
                    continue;
                for (int i = 0; i < item.Size; i++)
                {
                    item.GetValue(i).Remove(PdfName.V);
                    item.GetMerged(i).Remove(PdfName.V);
                    PdfDictionary widget = item.GetWidget(i);
                    widget.Remove(PdfName.Ap);
                    PdfArray box = widget.GetAsArray(PdfName.Rect);
                    Rectangle rect = box != null ? PdfReader.GetNormalizedRectangle(box) : null;
                    if (rect != null && rect.Width > 0 && rect.Height > 0)
                        widget.Put(PdfName.Ap, BlankAppearance(stamper.Writer, rect.Width, rect.Height));
                }
                item.MarkUsed(fields, AcroFields.Item.WRITE_VALUE | AcroFields.Item.WRITE_WIDGET);
            }

            var entries = new List<Dss.Entry>(dssToAdd);
            if (extra != null)
                entries.Add(extra);
            if (entries.Count > 0)
                Dss.Write(stamper, entries, writeCatalog: !signing);
        }

        private static PdfDictionary BlankAppearance(PdfWriter writer, float width, float height)
        {
            var form = new PdfStream(Array.Empty<byte>());
            form.Put(PdfName.TYPE, PdfName.Xobject);
            form.Put(PdfName.Subtype, PdfName.Form);
            form.Put(PdfName.Bbox, new PdfArray(new[] { 0f, 0f, width, height }));
            var appearance = new PdfDictionary();
            appearance.Put(PdfName.N, writer.AddToBody(form).IndirectReference);
            return appearance;
        }

        internal static bool IsDocumentTimestamp(PdfDictionary signature) =>
            DocTimeStamp.Equals(signature.GetAsName(PdfName.TYPE)) || EtsiRfc3161.Equals(signature.GetAsName(PdfName.Subfilter));

        /// <summary>The CMS in a signature's Contents (its zero padding left out), or null.</summary>
        internal static CmsSignedData ReadCms(PdfDictionary signature)
        {
            byte[] contents = signature.GetAsString(PdfName.Contents)?.GetOriginalBytes();
            if (contents == null || contents.Length == 0)
                return null;
            try
            {
                using var input = new Asn1InputStream(contents);
                return new CmsSignedData(ContentInfo.GetInstance(input.ReadObject()));
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or CmsException or InvalidCastException)
            {
                return null;
            }
        }

        internal static BcCertificate SignerCertificate(CmsSignedData cms)
        {
            SignerInformation signer = cms.GetSignerInfos().GetSigners().FirstOrDefault();
            if (signer == null)
                return null;
            return cms.GetCertificates().EnumerateMatches(signer.SignerID).FirstOrDefault();
        }

        private static string CommonName(BcCertificate certificate) =>
            certificate?.SubjectDN.GetValueList(Org.BouncyCastle.Asn1.X509.X509Name.CN).FirstOrDefault();

        private static string Text(PdfDictionary dictionary, PdfName key)
        {
            PdfObject value = PdfReader.GetPdfObject(dictionary.Get(key));
            if (value is PdfString text)
                return text.ToUnicodeString();
            if (value is PdfName name)
                return PdfName.DecodeName(name.ToString());
            return null;
        }

        /// <summary>Reads a PDF date (D:YYYYMMDDHHmmSSOHH'mm') keeping its offset; missing parts take their defaults.</summary>
        internal static DateTimeOffset? ParsePdfDate(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            if (text.StartsWith("D:", StringComparison.Ordinal))
                text = text.Substring(2);
            string digits = new string(text.TakeWhile(char.IsDigit).ToArray());
            if (digits.Length < 4)
                return null;
            int Part(int start, int length, int fallback) =>
                digits.Length >= start + length ? int.Parse(digits.Substring(start, length), CultureInfo.InvariantCulture) : fallback;
            var offset = TimeSpan.Zero;
            string rest = text.Substring(digits.Length);
            if (rest.Length > 0 && (rest[0] == '+' || rest[0] == '-'))
            {
                string[] parts = rest.Substring(1).Split('\'', StringSplitOptions.RemoveEmptyEntries);
                int hours = parts.Length > 0 ? int.Parse(parts[0], CultureInfo.InvariantCulture) : 0;
                int minutes = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
                offset = new TimeSpan(hours, minutes, 0);
                if (rest[0] == '-')
                    offset = -offset;
            }
            try
            {
                return new DateTimeOffset(Part(0, 4, 1), Part(4, 2, 1), Part(6, 2, 1), Part(8, 2, 0), Part(10, 2, 0),
                    Part(12, 2, 0), offset);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }

        /// <summary>Puts the builder's Name into the signature dictionary and drops entries left without a value.</summary>
        private sealed class SignatureDictionaryEntries : PdfSignatureAppearance.ISignatureEvent
        {
            private readonly string name;

            public SignatureDictionaryEntries(string name) => this.name = name;

            public void GetSignatureDictionary(PdfDictionary sig)
            {
                foreach (PdfName key in new[] { PdfName.Reason, PdfName.Location, PdfName.Contactinfo })
                {
                    if (sig.Get(key) is PdfString text && text.ToString() == null)
                        sig.Remove(key);
                }
                if (name != null)
                    sig.Put(PdfName.Name, new PdfString(name, PdfObject.TEXT_UNICODE));
            }
        }

        /// <summary>Hands iTextSharp the OCSP answer fetched before signing.</summary>
        private sealed class FetchedOcsp : IOcspClient
        {
            private readonly byte[] response;

            public FetchedOcsp(byte[] response) => this.response = response;

            public byte[] GetEncoded() => response;
        }

        /// <summary>
        /// The signature timestamp: iTextSharp hands over a SHA-1 imprint of the signature value;
        /// the token is asked for over the signature value digested with the TSA client's own
        /// algorithm instead, as RFC 3161 and CAdES allow any algorithm named in the imprint.
        /// </summary>
        private sealed class SignatureTimestamp : ItextTsaClient
        {
            private readonly ITsaClient tsa;

            public SignatureTimestamp(ITsaClient tsa) => this.tsa = tsa;

            public byte[] GetTimeStampToken(PdfPkcs7 caller, byte[] imprint)
            {
                byte[] signatureValue = Asn1OctetString.GetInstance(Asn1Object.FromByteArray(caller.GetEncodedPkcs1())).GetOctets();
                return tsa.GetTimeStampToken(HashAlgorithms.Hash(tsa.HashAlgorithm, signatureValue));
            }

            public int GetTokenSizeEstimate() => 16384;
        }

        /// <summary>A document timestamp: the token over the signed byte range is the signature.</summary>
        private sealed class DocumentTimestampContainer : IExternalSignatureContainer
        {
            private readonly ITsaClient tsa;

            public DocumentTimestampContainer(ITsaClient tsa) => this.tsa = tsa;

            public byte[] Sign(Stream data) => tsa.GetTimeStampToken(HashAlgorithms.Hash(tsa.HashAlgorithm, data));

            public void ModifySigningDictionary(PdfDictionary signDic)
            {
                signDic.Put(PdfName.TYPE, DocTimeStamp);
                signDic.Put(PdfName.Filter, PdfName.AdobePpklite);
                signDic.Put(PdfName.Subfilter, EtsiRfc3161);
            }
        }
    }
}
