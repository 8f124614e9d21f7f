using Org.BouncyCastle.Tsp;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    /// <summary>
    /// A digest algorithm for DigestUtils and Request. There is one instance per algorithm,
    /// so members compare by reference with ==.
    /// </summary>
    public sealed class Oid
    {
        public static readonly Oid MD5 = new Oid(TspAlgorithms.MD5);
        public static readonly Oid SHA1 = new Oid(TspAlgorithms.Sha1);
        public static readonly Oid SHA256 = new Oid(TspAlgorithms.Sha256);
        public static readonly Oid SHA512 = new Oid(TspAlgorithms.Sha512);

        private Oid(string value)
        {
            Value = value;
        }

        /// <summary>The dotted object identifier, e.g. 2.16.840.1.101.3.4.2.3 for SHA-512.</summary>
        public string Value { get; }
    }
}
