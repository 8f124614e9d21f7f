/*
 * Turns the raw request strings of one signing, verification or deletion call into parsed state on
 * a SigningParameters instance. SetParameters takes source and destination paths, and
 * SetParametersXml takes XML text instead. Both then map the operation letter and parse the
 * semicolon-separated commitment, policy and template lists into the instance's lists and arrays.
 * Each step appends a trace to AdditionalInfo on two static response objects in SigningFunctions,
 * so that text keeps growing across calls. A false result means a rule check failed; malformed
 * numbers and bad paths surface as exceptions.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using System.Security.Cryptography.X509Certificates; 

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Of the instance fields, the two Set methods fill Jezik, Operacija,
    /// ArgumentProsledjenePolise, TemplateSpisak, FajloviZaPotpisivanje,
    /// SpisakDozvoljenihCommitmenta and RazumljivePolise, and SetParameters also fills
    /// LicniDirektorijum. The other fields keep their defaults unless something else assigns them.
    /// </summary>
    public class SigningParameters
    {
        public enumOperacija Operacija; 
        public EnumAlgoritam HashAlgoritam; 
        public string Jezik; 
        public string LicniDirektorijum; 
        public string ArgumentProsledjenePolise; 
        public int CekanjeZaTimeServer; 
        public int CekanjeZaCRLListu; 
        public string[] TemplateSpisak; 
        public string[] SpisakTimeServera; 
        /// <summary>
        /// Static, so one value is shared by all instances; the same holds for the exit codes
        /// below.
        /// </summary>
        public static long CekanjeNaPIN; 
        /// <summary>
        /// Several of these codes share -1, so a caller cannot tell them apart by value alone;
        /// ExitCodeObrisao is 0, and -2 and -3 are distinct. They are static and not readonly, so
        /// any assignment changes them for every instance.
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
        /// Namespace URIs of W3C XML Signature and of ETSI XAdES 1.3.2 and 1.1.1, kept as const
        /// strings.
        /// </summary>
        public const string XMLDSIGns = "http://www.w3.org/2000/09/xmldsig#"; 
        public const string XAdESns = "http://uri.etsi.org/01903/v1.3.2#"; 
        public const string XAdES111ns = "http://uri.etsi.org/01903/v1.1.1#"; 
        public const string SigPolicyns = "http://uri.etsi.org/2038/v1.1.1#"; 

        /// <summary>
        /// A value type: assigning or passing it copies all seven fields, so changing a copy leaves
        /// the stored one unchanged. The certificate objects inside are still shared by reference.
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
        };

        /// <summary>
        /// Each list holds AllCollections entries whose Key the Set methods fill with a 1-based
        /// index written as text ("1", "2", ...).
        /// </summary>
        public List<AllCollections> FajloviZaPotpisivanje = new List<AllCollections>(); 
        public List<AllCollections> PoliseZaPotpisivanje = new List<AllCollections>(); 
        public List<AllCollections> RazumljivePolise = new List<AllCollections>(); 
        public List<AllCollections> SpisakDozvoljenihSertifikata = new List<AllCollections>(); 
        public List<AllCollections> SpisakDozvoljenihCommitmenta = new List<AllCollections>(); 

        /// <summary>
        /// Holds 1001 slots, indexes 0 to 1000; nothing in this file fills them.
        /// </summary>
        public string[] TXTPoruke = new string[1001];

        //Converts all arguments from command line to class SigningParameters
        public bool SetParameters(string jezik, string FajlZaPotpisPutanja, string FajlSaPotpisomPutanja, bool prviPotpis, string operacija,
            string komitmenti, string polise, string templates)
        {
            // Stays false on every early return, so false means a rule check failed, while
            // malformed text or a bad path comes back as an exception.
            bool Vratiti = false; 
            string[] SplittedSpisak;
            string[] SplittedParametri = null; 
            try
            {
                this.Jezik = jezik; 
                // Each request signs its own file; a reused instance does not carry the earlier one.
                FajloviZaPotpisivanje.Clear();

                FajlZaPotpisVerifikaciju FajlZaPotpisVerifikaciju = new FajlZaPotpisVerifikaciju();
                int PozicijaFajl;
                string DirektorijumFajlaZaPotpisivanje;
                string DirektorijumFajlSaPotpisomPutanja;


                // The raw argument is logged before normalization, so the trace shows exactly what
                // the caller sent.
                SigningFunctions.opResponse.AdditionalInfo += " *** Source parametar kakav smo dobili: "+ FajlZaPotpisPutanja;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Source parametar kakav smo dobili: " + FajlZaPotpisPutanja;


                // Collapses doubled escaping. A run of four backslashes first becomes two, then
                // runs of three and of two become one. Example: a UNC path sent with every
                // backslash doubled (four backslashes, server, two, share, two, a.xml) ends as
                // \server\share\a.xml, and the check below restores the leading pair.
                FajlZaPotpisVerifikaciju.SadrzajFajlPath = FajlZaPotpisPutanja.Replace("\\\\\\\\" , "\\\\");
                FajlZaPotpisVerifikaciju.SadrzajFajlPath = FajlZaPotpisVerifikaciju.SadrzajFajlPath.Replace("\\\\\\", "\\");
                FajlZaPotpisVerifikaciju.SadrzajFajlPath = FajlZaPotpisVerifikaciju.SadrzajFajlPath.Replace("\\\\", "\\");
                // Any path that now starts with a single backslash is treated as UNC and gets a
                // second one. An empty path makes Substring(0, 1) throw, and the catch passes that
                // exception on.
                if (FajlZaPotpisVerifikaciju.SadrzajFajlPath.Substring(0,1) == "\\")
                {
                    FajlZaPotpisVerifikaciju.SadrzajFajlPath = FajlZaPotpisVerifikaciju.SadrzajFajlPath.Insert(0, "\\");
                }
                
                // Splits at the last platform directory separator: C:\data\in.xml gives the name
                // in.xml and the directory C:\data. With no separator the index is -1, so the name
                // becomes the whole path and Substring(0, -1) throws.
                PozicijaFajl = FajlZaPotpisVerifikaciju.SadrzajFajlPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar); 
                FajlZaPotpisVerifikaciju.SadrzajFajl = FajlZaPotpisVerifikaciju.SadrzajFajlPath.Substring(PozicijaFajl + 1); 
                DirektorijumFajlaZaPotpisivanje = FajlZaPotpisVerifikaciju.SadrzajFajlPath.Substring(0, PozicijaFajl);

                SigningFunctions.opResponse.AdditionalInfo += " *** Putanja fajla za potpisivanje: " + FajlZaPotpisVerifikaciju.SadrzajFajlPath;
                SigningFunctions.opResponse.AdditionalInfo += " *** Direktorijum fajla za potpisivanje: " + DirektorijumFajlaZaPotpisivanje;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Putanja fajla za potpisivanje: " + FajlZaPotpisVerifikaciju.SadrzajFajlPath;
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Direktorijum fajla za potpisivanje: " + DirektorijumFajlaZaPotpisivanje;


                SigningFunctions.opResponse.AdditionalInfo += " *** Destination parametar kakav smo dobili: " + FajlSaPotpisomPutanja;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Destination parametar kakav smo dobili: " + FajlSaPotpisomPutanja;


                // The destination path gets the same normalization, UNC handling and split as the
                // source above.
                FajlZaPotpisVerifikaciju.XMLPotpisFajlPath = FajlSaPotpisomPutanja.Replace("\\\\\\\\", "\\\\");
                FajlZaPotpisVerifikaciju.XMLPotpisFajlPath = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.Replace("\\\\\\", "\\");
                FajlZaPotpisVerifikaciju.XMLPotpisFajlPath = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.Replace("\\\\", "\\");
                if (FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.Substring(0, 1) == "\\")
                {
                    FajlZaPotpisVerifikaciju.XMLPotpisFajlPath = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.Insert(0, "\\");
                }
                
                PozicijaFajl = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.LastIndexOf(System.IO.Path.DirectorySeparatorChar); 
                FajlZaPotpisVerifikaciju.XMLPotpisFajl = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.Substring(PozicijaFajl + 1); 
                DirektorijumFajlSaPotpisomPutanja = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath.Substring(0, PozicijaFajl);

                SigningFunctions.opResponse.AdditionalInfo += " *** Putanja fajla sa potpisima: " + FajlZaPotpisVerifikaciju.XMLPotpisFajlPath;
                SigningFunctions.opResponse.AdditionalInfo += " *** Direktorijum fajla sa potpisima: " + DirektorijumFajlSaPotpisomPutanja;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Putanja fajla sa potpisima: " + FajlZaPotpisVerifikaciju.XMLPotpisFajlPath;
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Direktorijum fajla sa potpisima: " + DirektorijumFajlSaPotpisomPutanja;




                // Source and destination must be in the same directory, compared as case-sensitive
                // strings. C:\data\a.xml with C:\Data\b.xml returns false. Jezik is already set at
                // that point, and the file list stays empty.
                if (DirektorijumFajlaZaPotpisivanje == DirektorijumFajlSaPotpisomPutanja)
                {
                    this.LicniDirektorijum = DirektorijumFajlaZaPotpisivanje; 
                }
                else
                {
                    return Vratiti; 
                }

                FajlZaPotpisVerifikaciju.PrviPotpis = prviPotpis; 

                // Only the upper-case letters E, V and D are accepted. Any other value, lower case
                // or null, returns false before the file entry is added.
                if (operacija == "E")
                    Operacija = enumOperacija.Potpisivanje;
                else if (operacija == "V")
                    Operacija = enumOperacija.Verifikacija;
                else if (operacija == "D")
                    Operacija = enumOperacija.Brisanje;
                else
                    return Vratiti; 
                // The list was cleared at the start and this single entry always gets key "1", so
                // a call that reaches here leaves exactly one file in it.
                AllCollections AllCollectionsFajlovi = new AllCollections(); 
                AllCollectionsFajlovi.Item = FajlZaPotpisVerifikaciju; 
                AllCollectionsFajlovi.Key = "1"; 
                FajloviZaPotpisivanje.Add(AllCollectionsFajlovi); 

                SigningFunctions.opResponse.AdditionalInfo += " *** Broj fajlova za potpisivanje posle tumacenja request-a: " + FajloviZaPotpisivanje.Count.ToString();

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Broj fajlova za potpisivanje posle tumacenja request-a: " + FajloviZaPotpisivanje.Count.ToString();

                foreach (AllCollections Collect in FajloviZaPotpisivanje)
                {
                    SigningFunctions.opResponse.AdditionalInfo += " *** Fajl koji potpisujemo: " + ((FajlZaPotpisVerifikaciju)Collect.Item).SadrzajFajlPath;

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Fajl koji potpisujemo: " + ((FajlZaPotpisVerifikaciju)Collect.Item).SadrzajFajlPath;
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo komitmente, ukoliko ih ima.";
                // Both null and a single space mean "no commitments". An empty string does not: it
                // splits into one empty entry with a single comma part, which fails the count
                // check and returns false.
                if (komitmenti != null)
                {
                    if (komitmenti != " ")
                    {
                        // One struct is reused for every entry; the three fields set below are
                        // overwritten for each entry before it is stored.
                        SignaturePolicy.structCommitment Commitment = default(SignaturePolicy.structCommitment);

                        // Entries are separated by ';', and each one is exitCode,id,flag. Example:
                        // "1,abc,0;2,def,1" yields keys "1" and "2": exit code 1 with id abc not
                        // requiring earlier signatures, and exit code 2 with id def requiring
                        // them. A trailing ';' adds an empty entry and returns false.
                        SplittedSpisak = komitmenti.Split(';'); 

                        for (int i = 0; i < SplittedSpisak.Length; i++)
                        {
                            if (SplittedParametri != null)
                            {
                                Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                            }
                            SplittedParametri = SplittedSpisak[i].Split(',');
                            if (SplittedParametri.Length != 3)
                            {
                                return Vratiti;
                            }
                            // Convert.ToInt16 accepts surrounding spaces. It throws
                            // FormatException on non-numeric text and OverflowException outside
                            // -32768 to 32767, and both reach the caller through the rethrow.
                            Commitment.ExitCode = Convert.ToInt16(SplittedParametri[0]);
                            Commitment.Id = SplittedParametri[1];

                            // Any non-zero number, negative ones included, marks the commitment as
                            // requiring earlier signatures.
                            if (Convert.ToInt16(SplittedParametri[2]) == 0)
                                Commitment.ZahtevaPrethodnePotpise = false;
                            else
                                Commitment.ZahtevaPrethodnePotpise = true;

                            AllCollections AllCollectionsCommitments = new AllCollections();
                            AllCollectionsCommitments.Item = Commitment;
                            AllCollectionsCommitments.Key = (i + 1).ToString();
                            // This list is not cleared at the start of the method. Calling again
                            // on the same instance appends after the earlier entries, with keys
                            // starting again at "1", and an early return leaves the entries added
                            // before it in place.
                            SpisakDozvoljenihCommitmenta.Add(AllCollectionsCommitments);
                        }

                        if (SplittedSpisak != null)
                            Array.Clear(SplittedSpisak, 0, SplittedSpisak.Length - 1);
                        if (SplittedParametri != null)
                            Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo polise, ukoliko ih ima.";

                // Uses the same null and single-space handling as the commitments.
                if (polise != null)
                {
                    if (polise != " ")
                    {

                        SplittedSpisak = polise.Split(';'); 

                        // Keeps the raw policy string as passed. It is set before the entries are
                        // checked, so it stays set even if a later entry makes the method return
                        // false.
                        ArgumentProsledjenePolise = polise; 
                        if (ArgumentProsledjenePolise != " ")
                        {
                            for (int i = 0; i < SplittedSpisak.Length; i++)
                            {
                                if (SplittedParametri != null)
                                {
                                    Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                                }
                                SplittedParametri = SplittedSpisak[i].Split(',');
                                if (SplittedParametri.Length != 3)
                                {
                                    return Vratiti;
                                }
                                // The third part must be exactly "0" or "1" as text, so " 1" or
                                // "01" fail here even though they would parse as numbers. The flag
                                // is only checked, not stored.
                                if (SplittedParametri[2] != "0" && SplittedParametri[2] != "1")
                                {
                                    return Vratiti;
                                }
                                AllCollections AllCollectionsRazumljivePolise = new AllCollections();
                                // Only the first two parts are kept, joined again with a comma:
                                // "oid,loc,1" is stored as "oid,loc".
                                AllCollectionsRazumljivePolise.Item = SplittedParametri[0] + "," + SplittedParametri[1];
                                AllCollectionsRazumljivePolise.Key = (i + 1).ToString();
                                // Like the commitments list, this one keeps entries from earlier
                                // calls on the same instance.
                                RazumljivePolise.Add(AllCollectionsRazumljivePolise);
                            }
                        }

                        if (SplittedSpisak != null)
                            Array.Clear(SplittedSpisak, 0, SplittedSpisak.Length - 1);
                        if (SplittedParametri != null)
                            Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo templejte, ukoliko ih ima.";

                // With null or a single space, TemplateSpisak keeps whatever it held before.
                // Otherwise each ';'-separated name becomes one element, empty names included.
                if (templates != null)
                {
                    if (templates != " ")
                    {
                        TemplateSpisak = templates.Split(';');
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Uspesno zavrseno postavljanje parametara.";

                // Reached only when every check above has passed.
                Vratiti = true; 

            }
            catch (Exception Error)
            {
                // Rethrows the same exception object, so callers see the original exception type.
                throw Error; 
            }
            return Vratiti; 
        }

        /// <summary>
        /// Follows the same flow as SetParameters, but for XML passed as text. There is no path
        /// normalization or directory check, LicniDirektorijum is left unchanged, and the file
        /// entry carries the content instead of paths.
        /// </summary>
        public bool SetParametersXml(string jezik, string xmlContent, bool prviPotpis, string operacija,
            string komitmenti, string polise, string templates)
        {
            bool Vratiti = false; 
            string[] SplittedSpisak;
            string[] SplittedParametri = null; 
            try
            {
                this.Jezik = jezik; 
                // Each request signs its own file; a reused instance does not carry the earlier one.
                FajloviZaPotpisivanje.Clear();

                FajlZaPotpisVerifikaciju FajlZaPotpisVerifikaciju = new FajlZaPotpisVerifikaciju();


                SigningFunctions.opResponse.AdditionalInfo += " *** Radimo sa XML stringom, ne sa fajlom.";
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Radimo sa XML stringom.";

                FajlZaPotpisVerifikaciju.XmlContent = xmlContent;
                // Fixed names fill SadrzajFajl and XMLPotpisFajl; SadrzajFajlPath and
                // XMLPotpisFajlPath stay unset.
                FajlZaPotpisVerifikaciju.SadrzajFajl = "xml_document.xml";
                FajlZaPotpisVerifikaciju.XMLPotpisFajl = "signed_xml_document.xml";

                // A null xmlContent is stored first and then throws NullReferenceException here
                // when Length is read.
                SigningFunctions.opResponse.AdditionalInfo += " *** XML content length: " + xmlContent.Length;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** XML content length: " + xmlContent.Length;

                FajlZaPotpisVerifikaciju.PrviPotpis = prviPotpis;

                if (operacija == "E")
                    Operacija = enumOperacija.Potpisivanje;
                else if (operacija == "V")
                    Operacija = enumOperacija.Verifikacija;
                else if (operacija == "D")
                    Operacija = enumOperacija.Brisanje;
                else
                    return Vratiti;

                AllCollections AllCollectionsFajlovi = new AllCollections();
                AllCollectionsFajlovi.Item = FajlZaPotpisVerifikaciju;
                AllCollectionsFajlovi.Key = "1";
                FajloviZaPotpisivanje.Add(AllCollectionsFajlovi);

                SigningFunctions.opResponse.AdditionalInfo += " *** Broj fajlova za potpisivanje: " + FajloviZaPotpisivanje.Count.ToString();

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Broj fajlova za potpisivanje: " + FajloviZaPotpisivanje.Count.ToString();

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo komitmente, ukoliko ih ima.";
                // Commitments, policies and templates are parsed exactly as in SetParameters, with
                // the same formats, limits and list behaviour.
                if (komitmenti != null)
                {
                    if (komitmenti != " ")
                    {
                        SignaturePolicy.structCommitment Commitment = default(SignaturePolicy.structCommitment);
                        
                        SplittedSpisak = komitmenti.Split(';'); 

                        for (int i = 0; i < SplittedSpisak.Length; i++)
                        {
                            if (SplittedParametri != null)
                            {
                                Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                            }
                            SplittedParametri = SplittedSpisak[i].Split(',');
                            if (SplittedParametri.Length != 3)
                            {
                                return Vratiti;
                            }
                            Commitment.ExitCode = Convert.ToInt16(SplittedParametri[0]);
                            Commitment.Id = SplittedParametri[1];

                            
                            if (Convert.ToInt16(SplittedParametri[2]) == 0)
                                Commitment.ZahtevaPrethodnePotpise = false;
                            else
                                Commitment.ZahtevaPrethodnePotpise = true;

                            AllCollections AllCollectionsCommitments = new AllCollections();
                            AllCollectionsCommitments.Item = Commitment;
                            AllCollectionsCommitments.Key = (i + 1).ToString();
                            SpisakDozvoljenihCommitmenta.Add(AllCollectionsCommitments);
                        }
                        if (SplittedSpisak != null)
                            Array.Clear(SplittedSpisak, 0, SplittedSpisak.Length - 1);
                        if (SplittedParametri != null)
                            Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo polise, ukoliko ih ima.";

                if (polise != null)
                {
                    if (polise != " ")
                    {

                        SplittedSpisak = polise.Split(';'); 

                        ArgumentProsledjenePolise = polise; 
                        if (ArgumentProsledjenePolise != " ")
                        {
                            for (int i = 0; i < SplittedSpisak.Length; i++)
                            {
                                if (SplittedParametri != null)
                                {
                                    Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                                }
                                SplittedParametri = SplittedSpisak[i].Split(',');
                                if (SplittedParametri.Length != 3)
                                {
                                    return Vratiti;
                                }
                                if (SplittedParametri[2] != "0" && SplittedParametri[2] != "1")
                                {
                                    return Vratiti;
                                }
                                AllCollections AllCollectionsRazumljivePolise = new AllCollections();
                                AllCollectionsRazumljivePolise.Item = SplittedParametri[0] + "," + SplittedParametri[1];
                                AllCollectionsRazumljivePolise.Key = (i + 1).ToString();
                                RazumljivePolise.Add(AllCollectionsRazumljivePolise);
                            }
                        }

                        if (SplittedSpisak != null)
                            Array.Clear(SplittedSpisak, 0, SplittedSpisak.Length - 1);
                        if (SplittedParametri != null)
                            Array.Clear(SplittedParametri, 0, SplittedParametri.Length - 1);
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo templejte, ukoliko ih ima.";

                if (templates != null)
                {
                    if (templates != " ")
                    {
                        TemplateSpisak = templates.Split(';');
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Uspesno zavrseno postavljanje parametara.";

                Vratiti = true;

            }
            catch (Exception Error)
            {                
                throw Error;
            }
            return Vratiti;
        }
    }
}
