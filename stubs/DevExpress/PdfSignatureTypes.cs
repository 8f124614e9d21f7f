// Stand-in for DevExpress (DevExpress.Pdf): the small value and option types of PDF signing,
// written from this repository's callers only.

using System.Security.Cryptography.X509Certificates;
using DevExpress.Office.DigitalSignatures;
using DevExpress.Office.Tsp;

namespace DevExpress.Pdf
{
    /// <summary>The kind of CMS signature made.</summary>
    public enum PdfSignatureProfile
    {
        /// <summary>
        /// PAdES basic (ETSI.CAdES.detached): a detached CMS with the signing-certificate(-v2)
        /// attribute, the signing time in the signature dictionary.
        /// </summary>
        PAdES_BES,
    }

    /// <summary>
    /// What makes a CMS signature: the certificate (with its private RSA key), the digest algorithm,
    /// and optionally a TSA for the signature timestamp and OCSP/CRL clients for revocation data.
    /// </summary>
    public class Pkcs7Signer
    {
        public Pkcs7Signer(X509Certificate2 certificate, HashAlgorithmType hashAlgorithm, ITsaClient tsaClient,
            OcspClient ocspClient, CrlClient crlClient, PdfSignatureProfile profile)
        {
            Certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
            HashAlgorithm = hashAlgorithm;
            TsaClient = tsaClient;
            OcspClient = ocspClient;
            CrlClient = crlClient;
            Profile = profile;
        }

        internal X509Certificate2 Certificate { get; }
        internal HashAlgorithmType HashAlgorithm { get; }
        internal ITsaClient TsaClient { get; }
        internal OcspClient OcspClient { get; }
        internal CrlClient CrlClient { get; }
        internal PdfSignatureProfile Profile { get; }
    }

    /// <summary>A document timestamp (ETSI.RFC3161) from a TSA, in place of a personal signature.</summary>
    public class PdfTimeStamp
    {
        public PdfTimeStamp(ITsaClient tsaClient)
        {
            TsaClient = tsaClient ?? throw new ArgumentNullException(nameof(tsaClient));
        }

        internal ITsaClient TsaClient { get; }
    }

    /// <summary>A rectangle in PDF user space (points, origin at the page's lower left corner).</summary>
    public class PdfRectangle
    {
        public PdfRectangle(double left, double bottom, double right, double top)
        {
            if (right < left || top < bottom)
                throw new ArgumentException("The right edge must not lie left of the left edge, nor the top below the bottom.");
            Left = left;
            Bottom = bottom;
            Right = right;
            Top = top;
        }

        public double Left { get; }
        public double Bottom { get; }
        public double Right { get; }
        public double Top { get; }
        public double Width => Right - Left;
        public double Height => Top - Bottom;
    }

    /// <summary>A page size in points.</summary>
    public sealed class PdfPaperSize
    {
        private PdfPaperSize(double width, double height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>US Letter, 8.5 by 11 inches: 612 by 792 points.</summary>
        public static PdfPaperSize Letter { get; } = new PdfPaperSize(612, 792);

        public double Width { get; }
        public double Height { get; }
    }

    /// <summary>Where a visible signature goes: a page (numbered from 1) and a rectangle on it.</summary>
    public class PdfSignatureFieldInfo
    {
        public PdfSignatureFieldInfo(int pageNumber)
        {
            if (pageNumber < 1)
                throw new ArgumentOutOfRangeException(nameof(pageNumber), "Pages are numbered from 1.");
            PageNumber = pageNumber;
        }

        internal int PageNumber { get; }

        /// <summary>The signature's rectangle on the page, in points from the lower left corner.</summary>
        public PdfRectangle SignatureBounds { get; set; }
    }

    /// <summary>One signature to add: a CMS signature (invisible, or visible in a new field) or a document timestamp.</summary>
    public class PdfSignatureBuilder
    {
        /// <summary>An invisible signature.</summary>
        public PdfSignatureBuilder(Pkcs7Signer signer) : this(signer, null)
        {
        }

        /// <summary>A signature shown in a new field; invisible when <paramref name="fieldInfo"/> is null.</summary>
        public PdfSignatureBuilder(Pkcs7Signer signer, PdfSignatureFieldInfo fieldInfo)
        {
            Signer = signer ?? throw new ArgumentNullException(nameof(signer));
            FieldInfo = fieldInfo;
        }

        /// <summary>A document timestamp signature.</summary>
        public PdfSignatureBuilder(PdfTimeStamp timeStamp)
        {
            TimeStamp = timeStamp ?? throw new ArgumentNullException(nameof(timeStamp));
        }

        public string Location { get; set; }
        public string Name { get; set; }
        public string Reason { get; set; }
        public string ContactInfo { get; set; }

        /// <summary>The image (PNG, JPEG, GIF, BMP or TIFF bytes) a visible signature shows; null for the default text.</summary>
        public void SetImageData(byte[] imageData)
        {
            ImageData = imageData;
        }

        internal Pkcs7Signer Signer { get; }
        internal PdfTimeStamp TimeStamp { get; }
        internal PdfSignatureFieldInfo FieldInfo { get; }
        internal byte[] ImageData { get; private set; }
    }

    /// <summary>What a signed signature field says about its signature.</summary>
    public class PdfSignatureInfo
    {
        /// <summary>The signature dictionary's Name, else the signing certificate's common name.</summary>
        public string SignerName { get; internal set; }

        /// <summary>The signature dictionary's ContactInfo.</summary>
        public string ContactInfo { get; internal set; }

        /// <summary>
        /// The signature dictionary's M entry with the offset written there (for a document
        /// timestamp without M, the token's time); null when neither is there.
        /// </summary>
        public DateTimeOffset? SigningTime { get; internal set; }
    }
}
