/*
 * Keeps the module's process-wide settings in mutable static fields: the chosen operation, hash
 * algorithm, language, waits, lists of files, policies, allowed certificates and commitments, time
 * servers, templates and exit codes. The two URI properties derive their identifiers from
 * HashAlgoritam, so it must be set before they are read. ProcitajNizPoruka fills the shared
 * TXTPoruke message table from a language text file, and later readers see whatever the last load
 * left there.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
	public static class PocetniParametri
	{

		public static enumOperacija Operacija;
		public static EnumAlgoritam HashAlgoritam;
		public static string Jezik;
		public static string LicniDirektorijum = null;
		public static string ArgumentProsledjenePolise = null;
		public static int CekanjeZaTimeServer = 0;
		public static int CekanjeZaCRLListu = 0;
		public static List<AllCollections> FajloviZaPotpisivanje = new List<AllCollections>();
		public static List<AllCollections> PoliseZaPotpisivanje = new List<AllCollections>();
		public static List<AllCollections> RazumljivePolise = new List<AllCollections>();
		public static List<AllCollections> SpisakDozvoljenihSertifikata = new List<AllCollections>();
		public static List<AllCollections> SpisakDozvoljenihCommitmenta = new List<AllCollections>();
		public static string[] TemplateSpisak = null;
		public static string[] SpisakTimeServera = null;
		/// <summary>
		/// Message table indexed by the numbers in the language file; valid indices are 0 to 1000,
		/// and each call to ProcitajNizPoruka rewrites it.
		/// </summary>
		public static string[] TXTPoruke = new string[1001];
		public static long CekanjeNaPIN = 0;

		public const string XMLDSIGns = "http://www.w3.org/2000/09/xmldsig#";
		public const string XAdESns = "http://uri.etsi.org/01903/v1.3.2#";
		public const string XAdES111ns = "http://uri.etsi.org/01903/v1.1.1#";
		public const string SigPolicyns = "http://uri.etsi.org/2038/v1.1.1#";

		/// <summary>
		/// Digest URI for the current HashAlgoritam; any value not listed falls back to SHA-1.
		/// </summary>
		public static string AlgoritamURL
		{
			get
			{
				// see https://www.w3.org/TR/xmlenc-core/#sec-SHA-1
				//     https://www.w3.org/TR/xmlsec-algorithms/#algorithm-identification-and-implementation-requirements-table
				if (HashAlgoritam == EnumAlgoritam.SHA1)
					return "http://www.w3.org/2000/09/xmldsig#sha1";
				else if (HashAlgoritam == EnumAlgoritam.SHA256)
					return "http://www.w3.org/2001/04/xmlenc#sha256";
				else if (HashAlgoritam == EnumAlgoritam.SHA512)
					return "http://www.w3.org/2001/04/xmlenc#sha512";
				else if (HashAlgoritam == EnumAlgoritam.SHA384)
					return "http://www.w3.org/2001/04/xmldsig-more#sha384";
				else
					return "http://www.w3.org/2000/09/xmldsig#sha1";
			}
		}

		/// <summary>
		/// Signature-method URI for the current HashAlgoritam, pairing RSA with the chosen digest;
		/// any value not listed falls back to RSA-SHA1.
		/// </summary>
		public static string SignatureMethodURL
		{
			get
			{
				// see https://www.w3.org/TR/xmlenc-core/#sec-SHA-1
				//     https://www.w3.org/TR/xmlsec-algorithms/#algorithm-identification-and-implementation-requirements-table
				if (HashAlgoritam == EnumAlgoritam.SHA1)
					return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
				else if (HashAlgoritam == EnumAlgoritam.SHA256)
					return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
				else if (HashAlgoritam == EnumAlgoritam.SHA384)
					return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha384";
				else if (HashAlgoritam == EnumAlgoritam.SHA512)
					return "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512";
				else if (HashAlgoritam == EnumAlgoritam.SHA3512)
					return "http://www.w3.org/2000/09/xmldsig#rsa-sha3512";
				else
					return "http://www.w3.org/2000/09/xmldsig#rsa-sha1";
			}
		}
		/// <summary>
		/// Process exit codes; several share -1, so a caller cannot tell those outcomes apart from
		/// the code alone.
		/// </summary>
		public static int ExitCodeCommitmentKreirao = -1;
		public static int ExitCodeCommitmentKreiraoIOdobrio = -1;
		public static int ExitCodeCommitmentOdobrio = -1;
		public static int ExitCodeOdustao = -1;
		public static int ExitCodeObrisao = 0;
		public static int ExitCodeGreska = -1;
		public static int ExitCodeObrisaoJediniPotpis = -2;
		public static int ExitCodeBezKomitmenta = -3;
		/// <summary>
		/// Bundles a certificate with its root, policy details and a status; as a struct it is
		/// copied on assignment and when passed to a method.
		/// </summary>
		public struct SertifikatSaStatusom
		{
			public X509Certificate2 cert;
			public X509Certificate2 Root;
			public string CertificatePolicyOID;
			public string CertificatePolicyLocation;
			public string UserNotice;
			public string QC;
			public StatusSertifikata StatusSertifikata;
		}

		/// <summary>
		/// Returns the cert field of the passed copy; a default struct yields null.
		/// </summary>
		public static X509Certificate2 GetCertificateByStruct(SertifikatSaStatusom SsaS)
		{
			return SsaS.cert;
		}

		/// <summary>
		/// Loads numbered messages for language jezik into TXTPoruke and returns true only when a
		/// file was actually read.
		/// </summary>
		public static bool ProcitajNizPoruka(string jezik)
		{
			bool functionReturnValue = false;

			string FileName = null;
			int PozicijaPipe = 0;
			string redData = null;
			string Poruka = null;
			StreamReader MojStream = null;
			FileStream fs = null;
			int i = 0;
			try
			{
				string location = AppDomain.CurrentDomain.BaseDirectory;
				FileName = Path.Combine(location, "NordaLioSignature" + jezik + ".txt");
				// A missing language file falls back to the English file "NordaLioSignatureE.txt"
				// in the application base directory.
				if (File.Exists(FileName) == false)
				{
					jezik = "E";
					FileName = Path.Combine(location, "NordaLioSignature" + jezik + ".txt");
				}

				if (File.Exists(FileName) == true)
				{
					fs = new FileStream(FileName, FileMode.Open, FileAccess.Read);
					MojStream = new StreamReader(fs);
					redData = MojStream.ReadLine();

					// Clearing first leaves null, not an empty string, in every slot the file does
					// not number, so messages from an earlier language do not linger.
					Array.Clear(TXTPoruke, 0, TXTPoruke.Length);

					while (redData != null)
					{
						// Each line is split at its first pipe; for "12|Hello" IndexOf gives 2,
						// PozicijaPipe becomes 3, the index is "12" and the text "Hello". A line
						// with no pipe gives 0 here and is skipped.
						PozicijaPipe = redData.IndexOf("|");
						PozicijaPipe = PozicijaPipe + 1;
						if (PozicijaPipe != 0)
						{
							// A non-numeric or empty prefix throws FormatException and an index
							// outside 0..1000 throws IndexOutOfRangeException, both passed on to
							// the caller; a repeated number keeps the later line.
							i = Convert.ToInt32(redData.Substring(0, PozicijaPipe - 1));
							Poruka = redData.Substring(PozicijaPipe);
							TXTPoruke[i] = Poruka;
						}

						redData = MojStream.ReadLine();
					}

					functionReturnValue = true;
				}
				else
				{
					// With no file found, every slot becomes an empty string and the method
					// returns false.
					for (i = 0; i <= TXTPoruke.Length - 1; i++)
					{
						TXTPoruke[i] = "";
					}
				}
				return functionReturnValue;
			}
			catch (Exception ex)
			{
				throw ex;
			}
			finally
			{
				// Closes the reader and stream on every path, including when parsing throws.
				if (MojStream != null)
				{
					MojStream.Close();
				}
				if (fs != null)
				{
					fs.Close();
				}
			}
		}
	}
}
