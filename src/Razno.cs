/*
 * Static helpers for the signing code: UTF-8 conversion, digests of files, strings and
 * canonicalized XML, date parsing and formatting, and reading or writing small text files in a
 * Support folder beside the assembly. Three SignatureDescription classes at the end pair RSA
 * PKCS#1 signing with a fixed SHA-2 digest. Many helpers return success as a bool, pass the result
 * out through a ref parameter and swallow exceptions, so false is the only failure signal.
 * HashStringFromFile and HashStringFromContent instead rethrow, and both append progress text to
 * AdditionalInfo strings on SigningFunctions responses. Calls chain: HashStringFromContent uses
 * OSAC14NTransformBytes, HashBytesFromString uses BajtoviIzStringa and then OSASHA1HashBytes, and
 * the config and time-server readers build their paths with SupportFolder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Microsoft.VisualBasic.CompilerServices;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Holds no fields of its own; the only shared state its methods touch is the AdditionalInfo
    /// text on SigningFunctions responses, which grows with every logging call.
    /// </summary>
    public class Razno
    {


        /// <summary>
        /// Prevodi ulazni string u niz bajtova
        /// </summary>
        /// <param name="s">Ulazni string</param>
        /// <param name="b">Izlazni niz bajtova</param>
        /// <returns></returns>
        public static bool BajtoviIzStringa(string s, ref byte[] b)
        {
            bool bajtoviIzStringaRet = false;
            try
            {
                // A UTF8Encoding built this way emits no byte-order mark, so "abc" gives 3 bytes
                // and "š" gives 2; a null s throws inside the try, returns false and leaves b as
                // it was.
                UTF8Encoding e = new UTF8Encoding();
                b = e.GetBytes(s);
                bajtoviIzStringaRet = true;
            }
            catch (Exception)
            {
            }
            return bajtoviIzStringaRet;
        }

        /// <summary>
        /// Konvertuje string iz bajtova
        /// </summary>
        /// <param name="b">Ulazni niz bajtova</param>
        /// <param name="s">Izlazni string</param>
        /// <returns></returns>
        public static bool StringIzBajtova(byte[] b, ref string s)
        {
            bool stringIzBajtovaRet = false;
            try
            {
                // The default UTF8Encoding replaces invalid byte sequences with U+FFFD rather than
                // throwing, so malformed input still returns true; a null b ends in false with s
                // unchanged.
                UTF8Encoding e = new UTF8Encoding();
                s = e.GetString(b);
                stringIzBajtovaRet = true;
            }
            catch (Exception)
            {
            }
            return stringIzBajtovaRet;
        }


        /// <summary>
        /// Konvertuje Integer iz bajtova
        /// </summary>
        /// <param name="b">Ulazni niz bajtova</param>
        /// <param name="i">Izlazni integer</param>
        /// <returns></returns>
        public static bool IntegerIzBajtova(byte[] b, ref int i)
        {
            bool integerIzBajtovaRet = false;
            try
            {
                integerIzBajtovaRet = true;
            }
            catch (Exception)
            {
            }
            return integerIzBajtovaRet;
        }

        /// <summary>
        /// Izracuna hash za sadrzaj fajla koji se nalazi na ulazu
        /// </summary>
        /// <param name="path">Putanja do fajla za racunanje hash-a</param>
        /// <param name="HashString">String koji predstavlja hash promenljive (Base64)</param>
        /// <param name="ea">Algoritam koji se koristi za racunanje hash-a</param>
        /// <returns></returns>
        public static bool HashStringFromFile(string path, ref string HashString, EnumAlgoritam ea)
        {
            bool hashStringFromFileRet = false;
            StreamReader tr;
            Stream str;
            byte[] pvHashBuffer;
            SHA1Managed sh;
            try
            {
                // Each call appends to the shared opResponse.AdditionalInfo, so notes from earlier
                // calls stay in front of these.
                SigningFunctions.opResponse.AdditionalInfo += " *** Pokusavamo da kreiramo StreamReader koristeci fajl: " + path;

                tr = null;

                try
                {
                    // The reader is used only for its BaseStream and nothing is read through it
                    // first, so the digest covers the raw file bytes, not decoded text.
                    tr = new StreamReader(path);
                    SigningFunctions.opResponse.AdditionalInfo += " *** Kreirali smo StreamReader. ";
                }
                catch (Exception ex)
                {
                    SigningFunctions.opResponse.AdditionalInfo += " *** Nismo uspeli da kreiramo StreamReader. Greska: " + ex.Message;
                }
                pvHashBuffer = null;
                SigningFunctions.opResponse.AdditionalInfo += " *** sr.BaseStream.Length: " + Convert.ToString(tr.BaseStream.Length);
                str = tr.BaseStream;
                // NIJEDAN skips hashing: HashString keeps its prior value, the streams are still
                // closed and the method returns true.
                if (!(ea == EnumAlgoritam.NIJEDAN))
                {
                    if (ea == EnumAlgoritam.SHA1)
                    {
                        sh = new SHA1Managed();
                        pvHashBuffer = sh.ComputeHash(str);
                    }
                    if (ea == EnumAlgoritam.SHA256)
                    {
                        SHA256Managed sha256 = new SHA256Managed();
                        pvHashBuffer = sha256.ComputeHash(str);
                    }
                    if (ea == EnumAlgoritam.SHA384)
                    {
                        SHA384Managed sha384 = new SHA384Managed();
                        pvHashBuffer = sha384.ComputeHash(str);
                    }
                    if (ea == EnumAlgoritam.SHA512)
                    {
                        SHA512Managed sha512 = new SHA512Managed();
                        pvHashBuffer = sha512.ComputeHash(str);
                    }
                    // Base64 of the raw digest: 20 bytes give 28 characters for SHA1, 32 give 44
                    // for SHA256, 48 give 64 for SHA384, 64 give 88 for SHA512.
                    HashString = Convert.ToBase64String(pvHashBuffer);
                }
                // Closing the base stream and then the reader releases the file handle; any
                // exception above propagates to the caller instead of producing false.
                str.Close();
                tr.Close();
                hashStringFromFileRet = true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return hashStringFromFileRet;
        }

        /// <summary>
        /// Izracuna hash za sadržaj xml fajla prema XAdES standardu uz C14N transformaciju
        /// </summary>
        /// <param name="xmlContent">Sadržaj xml fajla kao string</param>
        /// <param name="HashString">String koji predstavlja hash promenljive (Base64)</param>
        /// <param name="ea">Algoritam koji se koristi za racunanje hash-a</param>
        /// <returns>true ako je uspešno, false ako nije</returns>
        public static bool HashStringFromContent(string xmlContent, ref string HashString, EnumAlgoritam ea)
        {
            bool hashStringFromContentRet = false;
            try
            {
                // Null or empty content returns false before any parsing or logging and leaves
                // HashString untouched.
                if (string.IsNullOrEmpty(xmlContent))
                {
                    return false;
                }

                // Kreiraj XML dokument od content-a (PreserveWhitespace = true da bi se whitespace tretirao ispravno za C14N)
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.PreserveWhitespace = true;
                // LoadXml throws XmlException on malformed input; the catch below logs its message
                // and rethrows with the original stack.
                xmlDoc.LoadXml(xmlContent);

                // C14N transformacija - generišemo canonical XML bytes
                byte[] canonicalBytes = null;
                // OSAC14NTransformBytes swallows its own exceptions and reports false, which
                // becomes false here; because it uses C14N without comments, two documents that
                // differ only in XML comments give the same hash.
                if (!OSAC14NTransformBytes(xmlDoc, ref canonicalBytes))
                {
                    return false;
                }

                // Izračunaj hash
                byte[] hashBytes = null;
                // These notes go to webApiXadesStartResponse, not to the opResponse that
                // HashStringFromFile writes to.
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo +=
                    " *** Canonical XML content length: " + canonicalBytes.Length.ToString();

                // Only SHA1, SHA256, SHA384 and SHA512 are accepted; any other value, including
                // NIJEDAN, returns false without touching HashString.
                if (ea == EnumAlgoritam.SHA1)
                {
                    using (SHA1 sha1 = SHA1.Create())
                        hashBytes = sha1.ComputeHash(canonicalBytes);
                }
                else if (ea == EnumAlgoritam.SHA256)
                {
                    using (SHA256 sha256 = SHA256.Create())
                        hashBytes = sha256.ComputeHash(canonicalBytes);
                }
                else if (ea == EnumAlgoritam.SHA384)
                {
                    using (SHA384 sha384 = SHA384.Create())
                        hashBytes = sha384.ComputeHash(canonicalBytes);
                }
                else if (ea == EnumAlgoritam.SHA512)
                {
                    using (SHA512 sha512 = SHA512.Create())
                        hashBytes = sha512.ComputeHash(canonicalBytes);
                }
                else
                {
                    return false;
                }

                // Konvertuj u Base64 string
                if (hashBytes != null)
                {
                    HashString = Convert.ToBase64String(hashBytes);
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo +=
                        " *** Hash (Base64): " + HashString;
                    // True is set only after HashString has been written and logged, so a caller
                    // seeing true always gets a fresh Base64 digest.
                    hashStringFromContentRet = true;
                }
            }
            catch (Exception ex)
            {
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo +=
                    " *** Greska pri racunanju hash-a: " + ex.Message;
                throw;
            }
            return hashStringFromContentRet;
        }



        /// <summary>
        /// Izracuna hash za sadrzaj stringa na ulazu
        /// </summary>
        /// <param name="SourceString"></param>
        /// <param name="HashBytes"></param>
        /// <param name="ea">Algoritam koji se koristi za racunanje hash-a</param>
        /// <returns></returns>
        public static bool HashBytesFromString(string SourceString, ref byte[] HashBytes, EnumAlgoritam ea)
        {
            bool hashBytesFromStringRet = false;
            byte[] DataBuffer;
            try
            {
                DataBuffer = null;
                // Text is encoded as UTF-8 before hashing, so "abc" is digested as the bytes 0x61
                // 0x62 0x63; a null SourceString stops here with false.
                if ((!BajtoviIzStringa(SourceString, ref DataBuffer)))
                {
                    return hashBytesFromStringRet;
                }
                // OSASHA1HashBytes returns true even for an algorithm it does not handle, so this
                // method can also return true while HashBytes keeps whatever the caller passed in.
                if ((!OSASHA1HashBytes(DataBuffer, ref HashBytes, ea)))
                {
                    return hashBytesFromStringRet;
                }
                hashBytesFromStringRet = true;
            }
            catch (Exception)
            {
            }
            return hashBytesFromStringRet;
        }



        /// <summary>
        /// Izracuna hash na osnovu DataBuffer-a izabranim algoritmom
        /// </summary>
        /// <param name="DataBuffer"></param>
        /// <param name="HashBytes"></param>
        /// <param name="ea">Algoritam koji se koristi za racunanje hash-a</param>
        /// <returns></returns>
        public static bool OSASHA1HashBytes(byte[] DataBuffer, ref byte[] HashBytes, EnumAlgoritam ea)
        {
            bool OSASHA1HashBytesRet = false;
            SHA1Managed sh;
            SHA256Managed sha256;
            SHA384Managed sha384;
            SHA512Managed sha512;
            try
            {
                // An algorithm value other than the four listed leaves HashBytes unchanged while
                // the method still returns true.
                if (ea == EnumAlgoritam.SHA1)
                {
                    sh = new SHA1Managed();
                    // A null DataBuffer makes ComputeHash throw; the catch turns that into false
                    // and leaves HashBytes unchanged.
                    HashBytes = sh.ComputeHash(DataBuffer);
                }
                if (ea == EnumAlgoritam.SHA256)
                {
                    sha256 = new SHA256Managed();
                    HashBytes = sha256.ComputeHash(DataBuffer);
                }

                if (ea == EnumAlgoritam.SHA384)
                {
                    sha384 = new SHA384Managed();
                    HashBytes = sha384.ComputeHash(DataBuffer);
                }

                if (ea == EnumAlgoritam.SHA512)
                {
                    sha512 = new SHA512Managed();
                    HashBytes = sha512.ComputeHash(DataBuffer);
                }
                OSASHA1HashBytesRet = true;
            }
            catch (Exception)
            {
            }
            return OSASHA1HashBytesRet;
        }



        /// <summary>
        /// Vrsi C14N transformaciju XML Dokumenta u niz bajta
        /// </summary>
        /// <param name="SourceXml"></param>
        /// <param name="TransformedBytes"></param>
        /// <returns></returns>
        public static bool OSAC14NTransformBytes(XmlDocument SourceXml, ref byte[] TransformedBytes)
        {
            bool OSAC14NTransformBytesRet = false;
            XmlDsigC14NTransform xtd;
            byte[] ba;
            try
            {
                // The false argument selects inclusive canonical XML without comments, so comment
                // nodes are dropped and do not change any digest computed from the output.
                xtd = new XmlDsigC14NTransform(false);
                xtd.LoadInput(SourceXml);
                // The output stream is cast to MemoryStream so its Length can size the buffer; a
                // failed cast is swallowed like any other error and gives false.
                MemoryStream ms = (MemoryStream)xtd.GetOutput();

                // (ms.Length - 1) + 1 equals ms.Length, and Conversions.ToInteger narrows it from
                // long to int, so a 1500-byte canonical output gets a 1500-byte array.
                ba = new byte[Conversions.ToInteger((ms.Length - 1) + 1)];

                // A single Read fills the buffer, and TransformedBytes is assigned only
                // afterwards, so on any failure the caller's array is left as it was.
                ms.Read(ba, 0, ((int)ms.Length));
                TransformedBytes = ba;
                OSAC14NTransformBytesRet = true;
            }
            catch (Exception)
            {
            }
            return OSAC14NTransformBytesRet;
        }


        /// <summary>
        /// Same steps as OSAC14NTransformBytes but with exclusive canonicalization, which outputs
        /// only the namespace declarations an element actually uses, so a fragment hashes the same
        /// whatever namespaces surround it; failures return false and leave TransformedBytes
        /// unchanged.
        /// </summary>
        public static bool OSAC14NExcTransformBytes(XmlDocument SourceXml, ref byte[] TransformedBytes)
        {
            bool OSAC14NExcTransformBytesRet = false;
            try
            {
                // Kreiraj exclusive C14N transformaciju (false = bez komentara)
                var xtd = new XmlDsigExcC14NTransform(false);
                xtd.LoadInput(SourceXml);

                // Dohvati rezultat do MemoryStream
                MemoryStream ms = (MemoryStream)xtd.GetOutput();

                // Pretvori u byte[] koristeći ms.Length pre čitanja
                byte[] ba = new byte[(int)ms.Length];
                ms.Read(ba, 0, ba.Length);

                TransformedBytes = ba;
                OSAC14NExcTransformBytesRet = true;
            }
            catch (Exception)
            {
            }
            return OSAC14NExcTransformBytesRet;
        }



        /// <summary>
        /// Konvertuje string u Date
        /// </summary>
        /// <param name="s"></param>
        /// <param name="d"></param>
        /// <param name="Greska"></param>
        /// <returns></returns>
        public static bool KonvertujStringUDate(string s, ref DateTime d, ref string Greska)
        {
            bool KonvertujStringUDateRet = false;
            try
            {
                // Greska is cleared first so a successful call never hands back a stale message.
                Greska = "";
                // DateTime.Parse follows the current culture; ToLocalTime treats an Unspecified
                // result as UTC, so a string with no offset such as 12:00 becomes 13:00 on a UTC+1
                // machine, while text with an offset is already parsed as local time and stays the
                // same.
                d = DateTime.Parse(s);
                d = d.ToLocalTime();
                KonvertujStringUDateRet = true;
            }
            catch (Exception ex)
            {
                // On failure d is forced to DateTime.MinValue and Greska joins two message-table
                // entries with the exception text.
                Greska = PocetniParametri.TXTPoruke[503] + ".\r\n" + PocetniParametri.TXTPoruke[204] + ": " + ex.Message;
                d = DateTime.MinValue;
            }
            return KonvertujStringUDateRet;
        }



        /// <summary>
        ///  Konvertuje DateTime u String
        /// </summary>
        /// <param name="dUTC"></param>
        /// <param name="s"></param>
        /// <returns></returns>
        public static bool KonvertujDateUString(DateTime dUTC, ref string s)
        {
            bool KonvertujDateUStringRet = false;
            try
            {
                // The literal T separates date and time and zzz prints a signed offset, so
                // 14:05:09 on a UTC+1 machine prints the date, then T14:05:09+01:00; the offset
                // comes from the machine's time zone, whatever the Kind of dUTC.
                s = dUTC.ToString("yyyy-MM-ddTHH:mm:sszzz");
                KonvertujDateUStringRet = true;
            }
            catch (Exception)
            {
            }
            return KonvertujDateUStringRet;
        }


        /// <summary>
        /// Vraca putanju do Support foldera
        /// </summary>
        /// <returns></returns>
        public static string SupportFolder()
        {
            string SupportFolderRet = null;
            // Location is the full path of the assembly holding this code, so Support is found
            // beside that file, not beside the host executable.
            SupportFolderRet = Assembly.GetExecutingAssembly().Location;
            // Cuts the assembly file name at the last directory separator; for C:\App\Modul.dll the
            // result is C:\App\Support.
            SupportFolderRet = SupportFolderRet.Substring(0, (SupportFolderRet.LastIndexOf(Path.DirectorySeparatorChar)));
            SupportFolderRet += Path.DirectorySeparatorChar + "Support";
            return SupportFolderRet;
        }

        /// <summary>
        /// Cita konfiguraciju
        /// </summary>
        /// <returns></returns>
        public static bool ProcitajConfig(ref string j)
        {
            bool ProcitajConfigRet = false;
            string fn = null;
            try
            {
                // Only the first line of Support\Config.ini is read; any further lines are
                // ignored.
                fn = SupportFolder() + Path.DirectorySeparatorChar + "Config.ini";
                // A missing file returns false and leaves j as the caller passed it.
                if (File.Exists(fn))
                {
                    FileStream ConfigStream = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    StreamReader ConfigReader = new StreamReader(ConfigStream);
                    // For an empty file ReadLine returns null, so j becomes null while the method
                    // still returns true.
                    j = ConfigReader.ReadLine();
                    ConfigReader.Close();
                    ConfigStream.Close();
                    ProcitajConfigRet = true;
                }
            }
            catch (Exception)
            {
            }
            return ProcitajConfigRet;
        }



        /// <summary>
        /// Snima konfiguraciju
        /// </summary>
        public static void SnimiConfig(string j)
        {
            string fn;
            StreamWriter NewForConfig = null;
            // The path is built outside the try, so an exception from SupportFolder reaches the
            // caller, while write errors below are silently ignored.
            fn = SupportFolder() + Path.DirectorySeparatorChar + "Config.ini";
            try
            {
                // The false argument overwrites Config.ini, creating it if absent; WriteLine adds
                // a line terminator, which ReadLine in ProcitajConfig strips when the value is
                // read back.
                NewForConfig = new StreamWriter(fn, false);
                NewForConfig.WriteLine(j);
            }
            catch (Exception)
            {
            }
            finally
            {
                // Closing in finally flushes the buffered text to the file and releases it even
                // when WriteLine threw.
                if (NewForConfig != null)
                {
                    NewForConfig.Close();
                    NewForConfig = null;
                }
            }
        }

        /// <summary>
        /// Cita spisak vremenskih servera
        /// </summary>
        /// <returns></returns>
        public static bool ProcitajSpisakTimeServera(ref string[] Servers)
        {
            bool ProcitajSpisakTimeServeraRet = false;
            string s = null;
            string fn = null;
            int n = 0;
            try
            {
                // Each line of Support\TimeServers.ini becomes one trimmed entry, with blank lines
                // kept as empty strings.
                fn = SupportFolder() + Path.DirectorySeparatorChar + "TimeServers.ini";
                // A missing file returns false, and an empty file returns true; in both cases
                // Servers stays as the caller passed it.
                if (File.Exists(fn))
                {
                    FileStream TimeStream = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    StreamReader TimeReader = new StreamReader(TimeStream);
                    s = TimeReader.ReadLine();
                    while ((s != null))
                    {
                        // The array grows by one slot per line and copies earlier entries, so
                        // three lines give lengths 1, 2 and 3; on the first pass the caller's
                        // first element is copied and then overwritten, so earlier contents do not
                        // survive.
                        string[] OldServers = Servers;
                        Servers = new string[n + 1];
                        if ((OldServers != null))
                        {
                            Array.Copy(OldServers, Servers, Math.Min(n + 1, OldServers.Length));
                        }
                        Servers[n] = s.Trim();
                        n += 1;
                        s = TimeReader.ReadLine();
                    }
                    TimeReader.Close();
                    TimeStream.Close();
                    TimeReader = null;
                    TimeStream = null;
                    ProcitajSpisakTimeServeraRet = true;
                }
            }
            catch (Exception)
            {
            }
            return ProcitajSpisakTimeServeraRet;
        }


        /// <summary>
        /// Konvertuje string iz hex-a
        /// </summary>
        /// <param name="HexString"></param>
        /// <returns></returns>
        public static bool ConvertHexToString(ref string HexString)
        {
            string s;
            s = HexString.PadLeft(36, '0');

            ulong pomocni_broj;

            pomocni_broj = ulong.Parse(s.Substring(24, 12), System.Globalization.NumberStyles.HexNumber);
            pomocni_broj = ulong.Parse(s.Substring(12, 12), System.Globalization.NumberStyles.HexNumber);
            pomocni_broj = ulong.Parse(s.Substring(0, 12), System.Globalization.NumberStyles.HexNumber);

            return false;
        }



        /// <summary>
        /// Ispravlja putanju
        /// </summary>
        /// <returns></returns>
        public static string FixPath(string originalPath)
        {
            string FixPathRet = null;


            // Replacements run longest first: for four backslashes, srv, two backslashes, dir, the
            // first step leaves two plus two, the third step makes both single, and the leading
            // check below restores a double, giving \\srv\dir.
            FixPathRet = originalPath.Replace(@"\\\\", @"\\");
            FixPathRet = FixPathRet.Replace(@"\\\", @"\");
            FixPathRet = FixPathRet.Replace(@"\\", @"\");

            // A path still starting with one backslash gets a second one; originalPath must be
            // non-null and non-empty, since Substring(0, 1) throws on an empty string.
            if (FixPathRet.Substring(0, 1) == @"\")
                FixPathRet = FixPathRet.Insert(0, @"\");


            return FixPathRet;

        }



        /// <summary>
        /// Izracuna hash prema nazivu algoritma potpisa
        /// </summary>
        /// <param name="alg"></param>
        /// <param name="DataBuffer"></param>
        /// <param name="HashBytes"></param>
        /// <returns></returns>
        public static bool OSASHAHashBytesByAlg(string alg, byte[] DataBuffer, ref byte[] HashBytes)
        {
            bool OSASHAHashBytesByAlgRet = false;
            SHA1Managed sh;
            SHA256Managed sha256;
            SHA384Managed sha384;
            SHA512Managed sha512;

            try
            {

                // Names are matched exactly and case-sensitively, so SHA256RSA selects SHA-256 but
                // sha256RSA matches nothing; an unmatched name still returns true with HashBytes
                // unchanged, and a null alg throws inside the try and gives false.
                if ((alg.Equals("SHA1RSA")))
                {
                    sh = new SHA1Managed();
                    HashBytes = sh.ComputeHash(DataBuffer);
                }


                if ((alg.Equals("SHA256RSA")))
                {
                    sha256 = new SHA256Managed();
                    HashBytes = sha256.ComputeHash(DataBuffer);
                }

                if ((alg.Equals("SHA384RSA")))
                {
                    sha384 = new SHA384Managed();
                    HashBytes = sha384.ComputeHash(DataBuffer);
                }

                if ((alg.Equals("SHA512RSA")))
                {
                    sha512 = new SHA512Managed();
                    HashBytes = sha512.ComputeHash(DataBuffer);
                }

                // True only means no exception occurred, not that one of the four names matched.
                OSASHAHashBytesByAlgRet = true;
            }
            catch (Exception)
            {
            }
            return OSASHAHashBytesByAlgRet;
        }

    }

    /// <summary>
    /// Describes RSA PKCS#1 v1.5 signing with SHA-512: the constructor records type names, and the
    /// two factory methods build a formatter or deformatter from them and fix the hash name.
    /// </summary>
    public class RsaPkCs1Sha512SignatureDescription : SignatureDescription
    {
        public RsaPkCs1Sha512SignatureDescription()
        {
            // The key algorithm is stored as an assembly-qualified type name, while the digest,
            // formatter and deformatter are stored as full type names.
            KeyAlgorithm = typeof(RSACryptoServiceProvider).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA512CryptoServiceProvider).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            // CryptoConfig.CreateFromName builds the deformatter from the name set in the
            // constructor; the hash name must agree with DigestAlgorithm, because the caller
            // hashes with that digest and the deformatter checks the signature block against this
            // algorithm.
            AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA512");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            // The formatter gets the same key and hash name, so the signature it produces is
            // marked as SHA-512 and matches what the deformatter above expects.
            AsymmetricSignatureFormatter item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            item.SetHashAlgorithm("SHA512");
            return item;
        }
    }

    /// <summary>
    /// Same pattern as the SHA-512 class with SHA-384 used in DigestAlgorithm and in both factory
    /// methods; all three must change together to stay consistent.
    /// </summary>
    public class RsaPkCs1Sha384SignatureDescription : SignatureDescription
    {
        public RsaPkCs1Sha384SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA384CryptoServiceProvider).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            // The name passed here must stay in step with SHA384CryptoServiceProvider set as
            // DigestAlgorithm.
            item.SetHashAlgorithm("SHA384");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            AsymmetricSignatureFormatter item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            // Signing and verification both use SHA384, so a signature made here is checked with
            // the same digest.
            item.SetHashAlgorithm("SHA384");
            return item;
        }
    }

    /// <summary>
    /// Same pattern again for SHA-256: DigestAlgorithm and both factory methods name SHA-256, and
    /// all three must change together.
    /// </summary>
    public class RsaPkCs1Sha256SignatureDescription : SignatureDescription
    {
        public RsaPkCs1Sha256SignatureDescription()
        {
            KeyAlgorithm = typeof(RSACryptoServiceProvider).AssemblyQualifiedName;
            DigestAlgorithm = typeof(SHA256CryptoServiceProvider).FullName;
            FormatterAlgorithm = typeof(RSAPKCS1SignatureFormatter).FullName;
            DeformatterAlgorithm = typeof(RSAPKCS1SignatureDeformatter).FullName;
        }

        public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
        {
            AsymmetricSignatureDeformatter item = (AsymmetricSignatureDeformatter)CryptoConfig.CreateFromName(DeformatterAlgorithm);
            item.SetKey(key);
            // The name passed here must stay in step with SHA256CryptoServiceProvider set as
            // DigestAlgorithm.
            item.SetHashAlgorithm("SHA256");
            return item;
        }

        public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
        {
            AsymmetricSignatureFormatter item = (AsymmetricSignatureFormatter)CryptoConfig.CreateFromName(FormatterAlgorithm);
            item.SetKey(key);
            // Signing and verification both use SHA256, so a signature made here is checked with
            // the same digest.
            item.SetHashAlgorithm("SHA256");
            return item;
        }
    }
}
