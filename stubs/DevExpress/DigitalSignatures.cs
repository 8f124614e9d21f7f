// Stand-in for DevExpress (DevExpress.Office.DigitalSignatures): hash algorithm choice, OCSP and CRL
// clients and the certificate store provider, written from this repository's callers only.
// OCSP requests and CRL downloads are made with BouncyCastle over HTTP; an unreachable server
// gives no data instead of an error.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.X509;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using X509Extension = Org.BouncyCastle.Asn1.X509.X509Extension;

namespace DevExpress.Office.DigitalSignatures
{
    /// <summary>Digest algorithm of a signature or of a timestamp request.</summary>
    public enum HashAlgorithmType
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512,
    }

    /// <summary>
    /// Asks the OCSP responder named in a certificate's Authority Information Access extension
    /// for that certificate's status. Gives no answer (null) when the certificate names no
    /// responder or the responder cannot be reached or answers with an error.
    /// </summary>
    public class OcspClient
    {
        /// <summary>The DER-encoded BasicOCSPResponse for <paramref name="certificate"/>, or null.</summary>
        internal byte[] GetResponse(BcCertificate certificate, BcCertificate issuer)
        {
            if (certificate == null || issuer == null)
                return null;
            string url = iTextSharp.text.pdf.security.CertificateUtil.GetOcspUrl(certificate);
            if (string.IsNullOrEmpty(url))
                return null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri address))
                return null;
            try
            {
                var id = new CertificateID(CertificateID.DigestSha1, issuer, certificate.SerialNumber);
                var generator = new OcspReqGenerator();
                generator.AddRequest(id);
                var nonce = new byte[16];
                RandomNumberGenerator.Fill(nonce);
                generator.SetRequestExtensions(new X509Extensions(
                    new Dictionary<DerObjectIdentifier, X509Extension>
                    {
                        [OcspObjectIdentifiers.PkixOcspNonce] =
                            new X509Extension(false, new DerOctetString(new DerOctetString(nonce).GetEncoded())),
                    }));
                byte[] answer = Http.Post(address, "application/ocsp-request", generator.Generate().GetEncoded());
                if (answer == null)
                    return null;
                var response = new OcspResp(answer);
                if (response.Status != OcspRespStatus.Successful)
                    return null;
                if (response.GetResponseObject() is not BasicOcspResp basic)
                    return null;
                // Only an answer about this very certificate is revocation data for it.
                if (!basic.Responses.Any(r => r.GetCertID().Equals(id)))
                    return null;
                return basic.GetEncoded();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Revocation data is fetched as far as it can be: a bad address or a garbled
                // answer gives none, like an unreachable responder.
                return null;
            }
        }
    }

    /// <summary>
    /// Downloads the CRLs named in a certificate's CRL Distribution Points extension (http and
    /// https addresses). Addresses that cannot be reached or give no CRL are skipped.
    /// </summary>
    public class CrlClient
    {
        /// <summary>The DER-encoded CRLs for <paramref name="certificate"/>; empty when none could be had.</summary>
        internal IList<byte[]> GetCrls(BcCertificate certificate)
        {
            var result = new List<byte[]>();
            if (certificate == null)
                return result;
            try
            {
                foreach (string url in CrlUrls(certificate))
                {
                    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri address))
                        continue;
                    byte[] answer = Http.Get(address);
                    if (answer == null)
                        continue;
                    try
                    {
                        foreach (X509Crl crl in new X509CrlParser().ReadCrls(answer))
                            result.Add(crl.GetEncoded());
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        // Not a CRL: nothing to keep from this address.
                    }
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A malformed distribution points extension: no (further) CRLs.
            }
            return result;
        }

        private static IEnumerable<string> CrlUrls(BcCertificate certificate)
        {
            Asn1OctetString value = certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (value == null)
                yield break;
            CrlDistPoint points = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(value.GetOctets()));
            foreach (DistributionPoint point in points.GetDistributionPoints())
            {
                if (point.DistributionPointName?.Type != DistributionPointName.FullName)
                    continue;
                foreach (GeneralName name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
                {
                    if (name.TagNo != GeneralName.UniformResourceIdentifier)
                        continue;
                    string url = DerIA5String.GetInstance(name.Name).GetString();
                    if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                        || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        yield return url;
                }
            }
        }
    }

    /// <summary>
    /// Gives the certificate chain of a signing certificate: the chain is built by .NET's
    /// <see cref="X509Chain"/> with the certificates of the given store as extra candidates, so
    /// intermediates from that store and roots trusted by the user are found.
    /// </summary>
    public class CertificateStoreProvider : IDisposable
    {
        private readonly X509Store store;
        private readonly bool disposeStore;

        /// <param name="store">the store to take certificates from; opened read-only when not open</param>
        /// <param name="disposeStore">whether disposing this provider also disposes the store</param>
        public CertificateStoreProvider(X509Store store, bool disposeStore)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
            this.disposeStore = disposeStore;
            if (!store.IsOpen)
                store.Open(OpenFlags.ReadOnly);
        }

        /// <summary>The chain of <paramref name="certificate"/>, the certificate itself first.</summary>
        internal IList<BcCertificate> GetChain(BcCertificate certificate, IEnumerable<BcCertificate> moreCandidates)
        {
            var extra = new X509Certificate2Collection(store.Certificates);
            foreach (BcCertificate candidate in moreCandidates ?? Enumerable.Empty<BcCertificate>())
                extra.Add(X509CertificateLoader.LoadCertificate(candidate.GetEncoded()));
            using var target = X509CertificateLoader.LoadCertificate(certificate.GetEncoded());
            return Chains.Build(target, extra);
        }

        public void Dispose()
        {
            if (disposeStore)
                store.Dispose();
        }
    }

    /// <summary>Certificate chains as BouncyCastle certificates (the form iTextSharp takes).</summary>
    internal static class Chains
    {
        /// <summary>
        /// Builds the chain of <paramref name="certificate"/> as far as it can be built, without
        /// revocation checks; the certificate itself is always the first entry.
        /// </summary>
        internal static IList<BcCertificate> Build(X509Certificate2 certificate, X509Certificate2Collection extra = null)
        {
            var result = new List<BcCertificate>();
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
                if (extra != null)
                    chain.ChainPolicy.ExtraStore.AddRange(extra);
                chain.Build(certificate);
                foreach (X509ChainElement element in chain.ChainElements)
                    result.Add(new BcCertificate(element.Certificate.RawData));
            }
            if (result.Count == 0)
                result.Add(new BcCertificate(certificate.RawData));
            return result;
        }

        internal static bool IsSelfIssued(BcCertificate certificate) =>
            certificate.IssuerDN.Equivalent(certificate.SubjectDN);
    }

    /// <summary>The hash algorithms' names in the forms the libraries below take.</summary>
    internal static class HashAlgorithms
    {
        internal static HashAlgorithmName Name(HashAlgorithmType type) => type switch
        {
            HashAlgorithmType.SHA1 => HashAlgorithmName.SHA1,
            HashAlgorithmType.SHA384 => HashAlgorithmName.SHA384,
            HashAlgorithmType.SHA512 => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        };

        /// <summary>The name iTextSharp's digest tables use, e.g. "SHA-256".</summary>
        internal static string ITextName(HashAlgorithmType type) => type switch
        {
            HashAlgorithmType.SHA1 => "SHA-1",
            HashAlgorithmType.SHA384 => "SHA-384",
            HashAlgorithmType.SHA512 => "SHA-512",
            _ => "SHA-256",
        };

        internal static string Oid(HashAlgorithmType type) => type switch
        {
            HashAlgorithmType.SHA1 => "1.3.14.3.2.26",
            HashAlgorithmType.SHA384 => "2.16.840.1.101.3.4.2.2",
            HashAlgorithmType.SHA512 => "2.16.840.1.101.3.4.2.3",
            _ => "2.16.840.1.101.3.4.2.1",
        };

        internal static byte[] Hash(HashAlgorithmType type, byte[] data)
        {
            using var hash = IncrementalHash.CreateHash(Name(type));
            hash.AppendData(data);
            return hash.GetHashAndReset();
        }

        internal static byte[] Hash(HashAlgorithmType type, Stream data)
        {
            using var hash = IncrementalHash.CreateHash(Name(type));
            var buffer = new byte[81920];
            int read;
            while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
                hash.AppendData(buffer, 0, read);
            return hash.GetHashAndReset();
        }
    }

    /// <summary>The few HTTP exchanges with a TSA, an OCSP responder or a CRL distribution point.</summary>
    internal static class Http
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>POSTs <paramref name="body"/>; the answer's bytes, or null when unreachable or not 2xx.</summary>
        internal static byte[] Post(Uri uri, string contentType, byte[] body) => Post(uri, contentType, body, out _);

        internal static byte[] Post(Uri uri, string contentType, byte[] body, out string error)
        {
            var content = new ByteArrayContent(body);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
            return Send(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content }, out error);
        }

        /// <summary>GETs <paramref name="uri"/>; the answer's bytes, or null when unreachable or not 2xx.</summary>
        internal static byte[] Get(Uri uri) => Send(new HttpRequestMessage(HttpMethod.Get, uri), out _);

        private static byte[] Send(HttpRequestMessage request, out string error)
        {
            using (request)
            {
                error = null;
                if (request.RequestUri.Scheme != Uri.UriSchemeHttp && request.RequestUri.Scheme != Uri.UriSchemeHttps)
                {
                    error = "only http and https addresses are supported";
                    return null;
                }
                try
                {
                    using HttpResponseMessage response = Client.Send(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        error = $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                        return null;
                    }
                    using var answer = new MemoryStream();
                    response.Content.ReadAsStream().CopyTo(answer);
                    return answer.ToArray();
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
                {
                    error = ex.Message;
                    return null;
                }
            }
        }
    }
}
