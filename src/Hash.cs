/*
 * Computes and prints a SHA-256 digest of a file, and sets up a BouncyCastle signer from a
 * certificate field. The two private and public methods share no state except the cert field,
 * which only inicijalizacijaSignera reads.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class Hash
    {
        X509Certificate cert;
        /// <summary>
        /// Looks up a BouncyCastle signer by the certificate's signature algorithm name,
        /// initialises it for signing and then for verification with the certificate's public key;
        /// the second Init sets the mode it ends in.
        /// </summary>
        private void inicijalizacijaSignera()
        {
            AsymmetricKeyParameter signingKey = null;
            AsymmetricKeyParameter verificationKey = cert.GetPublicKey();
            //sign
            ISigner signer = SignerUtilities.GetSigner(cert.SigAlgName);
            signer.Init(true, signingKey);
            signer.Init(false, verificationKey);
        }

        public void proveraHasha()
        {
            string fileName = "C:\\Users\\korisnik\\\\Desktop\\vw__128_11_128-11.doc";
            using (SHA256 sha = SHA256.Create())
            {
                try
                {
                    FileStream fs = System.IO.File.OpenRead(fileName);
                    fs.Position = 0;
                    byte[] hash = sha.ComputeHash(fs);
                    // Each digest byte is written as a decimal number with no separator, so 32
                    // bytes give one run of digits ending with a newline.
                    foreach (byte b in hash)
                    {
                        Console.Write((int)b);
                    }
                    Console.WriteLine();
                    fs.Close();
                }
                catch (IOException e)
                {
                    Console.WriteLine("I/O Exception: " + e.Message);
                }
                catch (UnauthorizedAccessException e)
                {                    
                    Console.WriteLine("Access Exception: " + e.Message);
                }
            }

        }


    }
}
