/*
 * Computes a message digest of a stream, a file or a byte array with the hash algorithm selected
 * by an Oid value. The file and byte-array overloads wrap their input in a stream and delegate to
 * the stream overload. That overload maps the Oid to one of four hash implementations, hashes from
 * the stream's current position to its end, and disposes the algorithm object before it returns or
 * throws.
 */
using System.IO;
using System.Security.Cryptography;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp
{
    public static class DigestUtils
    {
        public static byte[] ComputeDigest(Stream dataStream, Oid digestType)
        {
            HashAlgorithm hashAlgorithm = null;
            try
            {
                // The match uses ==, so it depends on how Oid defines equality. Any value other
                // than the four listed throws CryptographicException before any data is read.
                if (Oid.MD5 == digestType)
                {
                    hashAlgorithm = new MD5CryptoServiceProvider();
                }
                else if (Oid.SHA1 == digestType)
                {
                    hashAlgorithm = new SHA1CryptoServiceProvider();
                }
                else if (Oid.SHA256 == digestType)
                {
                    hashAlgorithm = new SHA256Managed();
                }
                else if (Oid.SHA512 == digestType)
                {
                    hashAlgorithm = new SHA512Managed();
                }
                else
                {
                    throw new CryptographicException("Unsupported hash algorithm.");
                }
                return hashAlgorithm.ComputeHash(dataStream);
            }
            finally
            {
                hashAlgorithm?.Dispose();
            }
        }

        public static byte[] ComputeDigest(string pathToFile, Oid digestType)
        {
            // The file is opened read-only and closed when the digest returns or throws.
            using (var fileStream = new FileStream(pathToFile, FileMode.Open, FileAccess.Read))
            {
                return ComputeDigest(fileStream, digestType);
            }
        }

        public static byte[] ComputeDigest(byte[] data, Oid digestType)
        {
            using (var memoryStream = new MemoryStream(data))
            {
                return ComputeDigest(memoryStream, digestType);
            }
        }
    }
}
