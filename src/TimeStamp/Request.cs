using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    /// <summary>
    /// An RFC 3161 TimeStampReq for a digest already computed with hashAlgorithm.
    /// nonce and reqPolicy may be null (left out of the request).
    /// </summary>
    public class Request
    {
        internal TimeStampRequest TspRequest { get; }

        public Request(byte[] hashedMessage, Oid hashAlgorithm, byte[] nonce, string reqPolicy, bool certReq, int version)
        {
            if (hashedMessage == null)
            {
                throw new ArgumentNullException(nameof(hashedMessage));
            }
            if (hashAlgorithm == null)
            {
                throw new ArgumentNullException(nameof(hashAlgorithm));
            }
            // RFC 3161 defines version 1 only, and that is what the generator writes.
            if (version != 1)
            {
                throw new ArgumentOutOfRangeException(nameof(version), version, "RFC 3161 defines only version 1.");
            }
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(certReq);
            if (reqPolicy != null)
            {
                generator.SetReqPolicy(new DerObjectIdentifier(reqPolicy));
            }
            BigInteger nonceValue = nonce == null ? null : new BigInteger(1, nonce);
            TspRequest = generator.Generate(hashAlgorithm.Value, hashedMessage, nonceValue);
        }
    }
}
