// Stand-in for DevExpress (DevExpress.Office.Tsp): an RFC 3161 timestamp client, written from this
// repository's callers only. Requests are made with BouncyCastle and sent over HTTP.

using DevExpress.Office.DigitalSignatures;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace DevExpress.Office.Tsp
{
    /// <summary>A source of RFC 3161 timestamp tokens.</summary>
    public interface ITsaClient
    {
        /// <summary>The algorithm the timestamped digest is made with.</summary>
        HashAlgorithmType HashAlgorithm { get; }

        /// <summary>
        /// A DER-encoded timestamp token (a CMS ContentInfo) over <paramref name="digest"/>, which was
        /// made with <see cref="HashAlgorithm"/>. Throws when no valid token can be had.
        /// </summary>
        byte[] GetTimeStampToken(byte[] digest);
    }

    /// <summary>
    /// Asks the time-stamping authority at an http or https address for a token, with a nonce and
    /// the TSA's certificate requested, and checks that the answer matches the request.
    /// </summary>
    public class TsaClient : ITsaClient
    {
        private static readonly SecureRandom Random = new SecureRandom();
        private readonly Uri address;

        public TsaClient(Uri tsaServerUri, HashAlgorithmType hashAlgorithm)
        {
            address = tsaServerUri ?? throw new ArgumentNullException(nameof(tsaServerUri));
            HashAlgorithm = hashAlgorithm;
        }

        public HashAlgorithmType HashAlgorithm { get; }

        public byte[] GetTimeStampToken(byte[] digest)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            TimeStampRequest request = generator.Generate(HashAlgorithms.Oid(HashAlgorithm), digest,
                new BigInteger(64, Random));
            byte[] answer = Http.Post(address, "application/timestamp-query", request.GetEncoded(), out string error)
                            ?? throw new IOException($"The TSA at {address} did not answer: {error}");
            var response = new TimeStampResponse(answer);
            // Checks status, nonce, imprint and the TSA certificate's reference in the token.
            response.Validate(request);
            TimeStampToken token = response.TimeStampToken
                ?? throw new IOException($"The TSA at {address} gave no token: {response.GetStatusString()}");
            return token.GetEncoded();
        }
    }
}
