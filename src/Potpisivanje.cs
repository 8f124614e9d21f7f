using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Xml;
using static Torvalix.Nordalio.ElektronskiPotpisStandardModul.PocetniParametri;
using static Torvalix.Nordalio.ElektronskiPotpisStandardModul.Statusi;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Holds state that the signing methods share between calls: the signing parameters, the reused
    /// response object and the two time fields. A single instance should therefore not run two
    /// signing methods at the same time.
    /// </summary>
    public class Potpisivanje
    {
        /// <summary>
        /// Written only at the end of a successful Potpisi run, to
        /// PocetniParametri.ExitCodeBezKomitmenta. A failed run leaves it unchanged, so it can
        /// still hold the value from an earlier successful call.
        /// </summary>
        public int IzlazniKod;
        /// <summary>
        /// The instance created here is replaced by the constructor's argument before any method
        /// can use it.
        /// </summary>
        public FajlZaPotpisVerifikaciju FajlZaPotpis = new FajlZaPotpisVerifikaciju();

        /// <summary>
        /// Supplies FajloviZaPotpisivanje to every signing method and is handed to each XAdES_EPES
        /// object. Its HashAlgoritam is rewritten by the per-file switch on the certificate's
        /// signature algorithm.
        /// </summary>
        private SigningParameters param = new SigningParameters();
        /// <summary>
        /// Reused across calls to Potpisi, which resets its status fields on entry. The failure
        /// values are set first, so every early return reports failure unless the success values at
        /// the end are reached.
        /// </summary>
        private SigningResponse opResponse = new SigningResponse();
        public List<AllCollections> collZajedniciRootovi;
        /// <summary>
        /// Each signing method sets this to the fetched network time, or to DateTime.UtcNow when
        /// every attempt fails. SadasnjeVremeLokalno receives the same value with no time-zone
        /// conversion.
        /// </summary>
        public DateTime SadasnjeVremeUTC;
        /// <summary>
        /// PopuniListuSertifikata reads this value for the chain check. Unless it is set from
        /// outside, it holds default(DateTime) until a signing method has run.
        /// </summary>
        public DateTime SadasnjeVremeLokalno;
        public string SaServera;

        /// <summary>
        /// The file object takes param.HashAlgoritam here. Every file also keeps the algorithm of
        /// its last check with an algorithm, and the re-checks without one use it.
        /// </summary>
        public Potpisivanje(FajlZaPotpisVerifikaciju f, SigningParameters param)
        {
            FajlZaPotpis = f;
            this.param = param;
            FajlZaPotpis.hashAlgoritam = param.HashAlgoritam;
        }

        private void Potpisivanje_Load(object sender, EventArgs e)
        {
        }

        private void btnPrethodniPotpisi_Click(object sender, EventArgs e)
        {
       
        }

        
        private bool PopuniListuPolisa()
        {
            bool ret = false;
            
            return ret;
        }

        private void listVPolise_SelectedIndexChanged(object sender, EventArgs e)
        {
    
        }

        private bool PopuniListuCommitmenta(SignaturePolicy SelektovanaPolisa)
        {
            bool ret = false;
            
            return ret;
        }

        
        private void ListVCommitments_SelectedIndexChanged(object sender, EventArgs e)
        {
      
        }

        /// <summary>
        /// Reclassifies every listed certificate that has a Root and a status of OKToSign or BadCA:
        /// OKToSign when its Root equals the TrustPoint of any entry in collRoots, BadCA otherwise.
        /// It looks keys up as "1" to count, which matches the gap-free keys that
        /// PopuniListuSertifikata assigns. It returns true once every key is processed and false if
        /// anything throws. For example, a key with no entry makes the cast or the Root access
        /// throw, as does an item in collRoots that is not a structCertificateTrustPoint.
        /// </summary>
        public bool CAOk(List<AllCollections> collRoots)
        {
            bool ret = false;

            try
            {
                bool found = false;
                string kljuc = null;
                int i = 0;
                SertifikatSaStatusom izabrani = new SertifikatSaStatusom();
                // The count is read once before the loop. Each pass removes the entries for its
                // key and adds one back under the same key, so the set of keys to visit does not
                // change during the loop.
                int count = PocetniParametri.SpisakDozvoljenihSertifikata.Count;
                for (i = 1; i <= count; i++)
                {
                    kljuc = i.ToString();
                    // The entry is found by key, not by position, because entries that were
                    // already handled have been moved to the end of the list.
                    izabrani = (SertifikatSaStatusom)PocetniParametri.SpisakDozvoljenihSertifikata.Where(x => x.Key == kljuc).Select(x => x.Item).FirstOrDefault();

                    // The single | evaluates both status comparisons. Entries with any other
                    // status, or with a null Root, are left exactly as they are. For example, an
                    // entry marked BadCA earlier whose Root now appears in collRoots becomes
                    // OKToSign.
                    if (izabrani.Root != null && (izabrani.StatusSertifikata.BrojStatusa == enumStatusSertifikata.OKToSign |
                            izabrani.StatusSertifikata.BrojStatusa == Statusi.enumStatusSertifikata.BadCA))
                    {
                        found = false;

                        // Each item is cast to structCertificateTrustPoint and compared through
                        // Equals on the certificate's Root. The first match ends the search.
                        foreach (AllCollections certificateTrustPoint in collRoots)
                        {
                            SignaturePolicy.structCertificateTrustPoint ct = (SignaturePolicy.structCertificateTrustPoint)certificateTrustPoint.Item;

                            if (izabrani.Root.Equals(ct.TrustPoint))
                            {
                                found = true;
                                break;
                            }
                        }
                        

                        if (!found)
                        {
                            // BadCA is stored with message 648 from PocetniParametri.TXTPoruke.
                            // The OKToSign branch below clears the message to an empty string.
                            Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.BadCA, PocetniParametri.TXTPoruke[648], ref izabrani);
                        }
                        else
                        { 
                            Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.OKToSign,"",ref izabrani);
                        }

                        // ToList takes a snapshot so that entries can be removed from the shared
                        // list while it is being walked. Every entry with this key is removed,
                        // including duplicates.
                        foreach (AllCollections postojeca in PocetniParametri.SpisakDozvoljenihSertifikata.ToList())
                        {
                            if (postojeca.Key == kljuc)
                            {
                                PocetniParametri.SpisakDozvoljenihSertifikata.Remove(postojeca);
                            }
                        }

                        // The updated certificate is added at the end of the list under its
                        // original key. This keeps later lookups by key working even though the
                        // entry's position has changed.
                        AllCollections stavka = new AllCollections();
                        stavka.Item = izabrani;
                        stavka.Key = kljuc;
                        PocetniParametri.SpisakDozvoljenihSertifikata.Add(stavka);
                    }
                }

               // This is reached only after every key has been processed. Any exception above
               // leaves ret false.
               ret = true;
            }
            catch (Exception)
            {
            }

            return ret;
        }

        /// <summary>
        /// Rebuilds the shared list of signing certificates from the current user's personal store.
        /// A certificate is kept when it has digital signature or non-repudiation key usage, a
        /// template listed in PocetniParametri.TemplateSpisak, and a private key. The method
        /// returns false as soon as one chain check fails, leaving only the entries added up to
        /// that point. Exceptions are rethrown to the caller.
        /// </summary>
        private bool PopuniListuSertifikata()
        {
            bool retValue = false;

            try
            {
               // The shared list is replaced before the store is read. Earlier entries and their
               // statuses are therefore lost even when this method fails later.
               PocetniParametri.SpisakDozvoljenihSertifikata = new List<AllCollections>();

                // Opens CurrentUser\My read-only. Certificates are only read here; none are
                // changed.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                X509Certificate2Collection certificates = null;
                X509Certificate2 cert = null;
                int i = 0;
                int j = 0;
                SertifikatSaStatusom novi = new SertifikatSaStatusom();

                store.Open(OpenFlags.ReadOnly);
                certificates = store.Certificates;

                if (certificates.Count > 0)
                {
                    for (i = 0; i <= certificates.Count - 1; i++)
                    {
                        // Certificates are taken by index. The condition below uses the
                        // non-short-circuit &, so all three tests run for every certificate.
                        cert = certificates.Cast<X509Certificate2>().ElementAt(i);

                        //Provera da li sertifikat zadovoljava podrazumevane uslove
                        if (
                            (Sertifikati.SadrziDigitalSignatureInKeyUsage(cert) || Sertifikati.SadrziNonRepudiationInKeyUsage(cert))
                                & Sertifikati.SadrziTemplate(cert, PocetniParametri.TemplateSpisak) & cert.HasPrivateKey
                            )
                        {
                            novi = new SertifikatSaStatusom();

                            // j counts only accepted certificates, so the keys have no gaps. For
                            // example, with five store certificates of which the second and fourth
                            // are rejected, the keys are "1", "2" and "3". CAOk depends on this.
                            j = j + 1;
                            novi.cert = cert;

                            // The chain is checked against SadasnjeVremeLokalno and may set the
                            // status of novi by ref. A failure ends the whole scan with false.
                            if (!Sertifikati.ProveriLanacSertifikata(ref novi, SadasnjeVremeLokalno))
                            {
                                return retValue;
                            }

                            // Certificate policies and QCS data are filled into novi only after
                            // its chain has been checked.
                            Sertifikati.PopuniCertificatePoliciesFromCert(ref novi);
                            Sertifikati.PopuniQCSFromCert(ref novi);

                            // Certificates whose status is not OKToSign are still added to the
                            // list, and they keep that status.
                            if (novi.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OKToSign)
                            {
                                PromeniVelicinu();   
                            }

                            AllCollections stavka = new AllCollections();
                            stavka.Item = novi;
                            stavka.Key = j.ToString();
                            PocetniParametri.SpisakDozvoljenihSertifikata.Add(stavka);
                        }
                    }
                }

                retValue = true;
            }
            catch (Exception ex)
            {
                // Any exception from the store or from the helper calls is passed on to the caller
                // instead of being turned into a false result.
                throw ex;
            }

            return retValue;
        }

        private void ListViewCertificates_DoubleClick(object sender, EventArgs e)
        {
           
        }

        private void ListViewCertificates_SelectedIndexChanged(object sender, EventArgs e)
        {
            try {   }
            catch (Exception)
            {
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
           
        }

        /// <summary>
        /// Signs each file in param.FajloviZaPotpisivanje in turn and saves the result. No file is
        /// signed unless every file first passes the check of its earlier signatures. Then come the
        /// certificate status check, the time fetch and a re-check of the files. Inside the loop
        /// the checks run in this order: algorithm choice, references, time ordering, revocation,
        /// signing, saving and recording. A failure partway through leaves the files signed before
        /// it already saved.
        /// </summary>
        public SigningResponse Potpisi(SignaturePolicy selektovanaPolisa, SignaturePolicy.structCommitment selektovaniKomitment, SertifikatSaStatusom selektovaniSertifikat, bool includeTimestamp, string timeServers, string TSA)
        {
            try {

                // Failure values are set first, so every early return and the outer catch report
                // failure. Only the lines at the end of the method mark success.
                opResponse.SigningStatus = "Not Successful";
                opResponse.ErrorCode = "";
                opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                opResponse.IsSigningSuccessful = false;
                opResponse.ErrorDescription = "";
                // Progress notes go to the static SigningFunctions.opResponse, which is a separate
                // object from the opResponse field this method returns.
                SigningFunctions.opResponse.AdditionalInfo += "Usli smo u metodu Potpisivanje - Potpisi.";


                var SignaturePolicy = selektovanaPolisa;
                var commitment = selektovaniKomitment;
                var SignerCertificateSa = selektovaniSertifikat;
                DateTime prazanDatum = new DateTime();

                // A file passes when all of its earlier signatures verified, when its grace period
                // has not expired, or when it has no earlier signatures. The first file that fails
                // this test stops the run with message 192 before anything is signed.
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    if ( !(((FajlZaPotpisVerifikaciju)stavkaFajla.Item).KonacanStatusPrethodnihPotpisa.BrojStatusa == Statusi.enumStatusGrupePotpisa.UspesnaVerifikacijaSvihPotpisa |
                        ((FajlZaPotpisVerifikaciju)stavkaFajla.Item).KonacanStatusPrethodnihPotpisa.BrojStatusa == Statusi.enumStatusGrupePotpisa.NijeIstekaoGracePeriod |
                        ((FajlZaPotpisVerifikaciju)stavkaFajla.Item).SpisakPrethodnihPotpisa.Count == 0))
                    {
                        opResponse.ErrorDescription += PocetniParametri.TXTPoruke[192];    //Greska pri proveri prethodnih potpisa.
                        return opResponse;
                    }                  
                }
      
                SigningFunctions.opResponse.AdditionalInfo += " *** Proverili smo prethodne potpise. ";
                SigningFunctions.opResponse.AdditionalInfo += " *** Status sertifikata na ulazu u metodu Potpisi: " + SignerCertificateSa.StatusSertifikata.BrojStatusa.ToString();

                // The certificate's list key is found by thumbprint. Key is null when the
                // certificate is not in the list, and it is used later to replace that list entry.
                String Key = PocetniParametri.SpisakDozvoljenihSertifikata.FirstOrDefault(a => ((SertifikatSaStatusom)a.Item).cert.Thumbprint == SignerCertificateSa.cert.Thumbprint)?.Key;
                string InfoOGresci = null;

                //Ponovo se proverava status izabranog sertifikata. U slucaju da je status nepovoljan dalji rad se obustavlja.
                if (SignerCertificateSa.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OKToSign)
                {
                    opResponse.ErrorDescription += PocetniParametri.TXTPoruke[196];
                    return opResponse;
                }

                // maxAttempts is a number of attempts, not a duration. There are at most 3 attempts of
                // 5000 ms each, so the wait for time can reach about 15 s. A timed-out task keeps
                // running and its result is ignored.
                int maxAttempts = 3;
                bool success = false;
                // This value is always overwritten below, either by the network time or by
                // DateTime.UtcNow.
                DateTime timeNow = DateTime.Now;

                for (int i = 0; i < maxAttempts && !success; i++)
                {
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Zovemo GetNetworkTime za timeServer:  " + timeServers;

                    Task<DateTime> timeTask = Task.Run(() => NtpClient.GetNetworkTime(timeServers));

                    // Wait returns false on a timeout. If the task faults within the 5000 ms, Wait
                    // throws an AggregateException instead, and the outer catch handles it, so no
                    // further attempts are made.
                    if (timeTask.Wait(TimeSpan.FromMilliseconds(5000)))
                    {
                        timeNow = timeTask.Result;
                        success = true;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += "USPESNO";
                    }
                    else
                    {
                        // For example, a second timeout logs "TIMEOUT (pokušaj 2/3)".
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " TIMEOUT (pokušaj " + (i + 1) + "/" + maxAttempts + ")";
                    }
                }

                //Ako i posle nekoliko pokusaja nismo uspeli time postavi se lokalno vreme
                if (!success)
                {
                    timeNow = DateTime.UtcNow;
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Svi pokušaji neuspešni, koristim lokalno vreme";
                }

                // Both fields receive the same instant. The revocation check and the time-ordering
                // check use SadasnjeVremeLokalno, and the signature itself receives
                // SadasnjeVremeUTC.
                SadasnjeVremeUTC = timeNow;
                SadasnjeVremeLokalno = timeNow;

                SigningFunctions.opResponse.AdditionalInfo += " *** Sertifikat je u redu. ";

                //Ponovo se utvrdjuje status fajlova za potpisivanje
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    // Each file is re-checked with the algorithm param holds at this point, which
                    // is before the per-file switch below can change it. Any failure returns
                    // message 196.
                    if (!((FajlZaPotpisVerifikaciju)stavkaFajla.Item).UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(false,param.HashAlgoritam))
                    {
                        opResponse.ErrorDescription += PocetniParametri.TXTPoruke[196];    //  Provere se nisu izvrsile
                        return opResponse;
                    }                      
                }

                SigningFunctions.opResponse.AdditionalInfo += " *** Ponovo smo proverili fajl i on je u redu.";

                // rf holds the current file's reference alone; it is replaced by a new list for each
                // file, and again for the counter references when the file has earlier signatures.
                List<AllCollections> rf = new List<AllCollections>();
                // A single Referenca variable is filled in turn for the content reference and for
                // every counter reference.
                XAdES_EPES.Referenca uriAndPath = new XAdES_EPES.Referenca();
                XAdES_EPES NoviPotpis = new XAdES_EPES();
                NoviPotpis.param = param;

                SigningFunctions.opResponse.AdditionalInfo += " *** Ukupno Fajlova za potpisivanje: " + param.FajloviZaPotpisivanje.Count;
                //Ukoliko je za potpisivanje izabrano vise fajlova vrsi se potpisivanje za svaki
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    SigningFunctions.opResponse.AdditionalInfo += " *** Usli smo u foreach petlju. ";

                    FajlZaPotpisVerifikaciju FajlZaPotpisVerifikaciju = (FajlZaPotpisVerifikaciju)stavkaFajla.Item;
                    // A new XAdES_EPES object is created for each file and given the policy, the
                    // commitment, the certificate and the shared param.
                    NoviPotpis = new XAdES_EPES();
                    NoviPotpis.PolisaPotpisa = SignaturePolicy;
                    NoviPotpis.Commitment = commitment;
                    NoviPotpis.SignerCertSaStatusom = SignerCertificateSa;
                    NoviPotpis.param = param;

                    // The certificate's signature algorithm name is upper-cased and mapped to a
                    // hash algorithm. For example, "sha256RSA" becomes "SHA256RSA" and then
                    // SHA256. The result is written both to param, which NoviPotpis shares, and to
                    // the global PocetniParametri.HashAlgoritam. A name with no matching case,
                    // such as an ECDSA one, leaves both unchanged.
                    switch (NoviPotpis.SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        
                        case "SHA1RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA1;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA224;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA256;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA384;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA512;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3256;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3384;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3512;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }

                    XmlDocument xmlDocument = new XmlDocument();
                    // PrviPotpis decides whether signing starts from the empty Signatures template
                    // string or from the existing signature file on disk.
                    if (FajlZaPotpisVerifikaciju.PrviPotpis)
                    {
                        xmlDocument.LoadXml(FajlZaPotpisVerifikaciju.SignatursEmpty);    //Ako je ovo prvi potpis ucitava se prazan Signatures element
                    }
                    else
                    {
                        xmlDocument.Load(FajlZaPotpisVerifikaciju.XMLPotpisFajlPath);    //Ako postoje prethodni potpisi ucitava se postojeci fajl sa potpisima
                    }

                    // The content reference carries the file's SadrzajFajl, its path and the hash
                    // computed earlier by the status check.
                    uriAndPath.URI = FajlZaPotpisVerifikaciju.SadrzajFajl;
                    uriAndPath.Path = FajlZaPotpisVerifikaciju.SadrzajFajlPath;
                    uriAndPath.HASH = FajlZaPotpisVerifikaciju.SadrzajFajlHashValue;

                    AllCollections Ref = new AllCollections();
                    Ref.Item = uriAndPath;
                    // A new list is made instead of clearing the old one. A Clear would also empty
                    // the list that an earlier XAdES_EPES object holds as FileReferences.
                    rf = new List<AllCollections>();
                    rf.Add(Ref);
                    NoviPotpis.FileReferences = rf;

                    SigningFunctions.opResponse.AdditionalInfo += " *** SpisakPrethodnihPotpisa: " + FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa.Count;
                    // When the file already has signatures, the new signature receives one counter
                    // reference for each of them.
                    if (FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa.Count != 0)
                    {
                        rf = new List<AllCollections>();
                        
                        foreach (AllCollections prethodni in FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa)
                        {
                            XAdES_EPES prethodniPotpis = (XAdES_EPES)prethodni.Item;
                            //Upisuje se vrednost SignatureValue taga prethodnog potpisa
                            
                            uriAndPath.URI = prethodniPotpis.SignatureValueID;   
                            // A counter reference carries only the earlier signature's
                            // SignatureValueID. Path and HASH are empty.
                            uriAndPath.Path = "";
                            uriAndPath.HASH = "";

                            AllCollections counterRef = new AllCollections();
                            counterRef.Item = uriAndPath;
                            
                            rf.Add(counterRef);
                        }
                        NoviPotpis.CounterReferences = rf;
                    }

                    // The new signing time must not be earlier than any earlier signature's time.
                    // Earlier signatures whose time is default(DateTime) are skipped. For example,
                    // an earlier signature at 10:00 and a new time of 09:59 stop the run with
                    // messages 649 and 650, while equal times pass.
                    foreach (AllCollections prethodni in FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa)
                    {
                        XAdES_EPES prethodniPotpis = (XAdES_EPES)prethodni.Item;
                        //Poslednja provera da li je vreme potpisivanja novog potpisa posle vremena potpisivanja prethodnog potpisa
                        if (prethodniPotpis.DatumPotpisaLokal.CompareTo(prazanDatum) != 0 && SadasnjeVremeLokalno.CompareTo(prethodniPotpis.DatumPotpisaLokal) < 0)
                        {
                           
                            opResponse.ErrorDescription += PocetniParametri.TXTPoruke[649]+" (" + SadasnjeVremeLokalno.ToString() + ") "+PocetniParametri.TXTPoruke[650]+" (" + prethodniPotpis.DatumPotpisaLokal.ToString() + ").";
                            return opResponse;
                        }
                    }

                    SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju ";
                    // The file is checked again, this time without an algorithm argument, before
                    // revocation is checked and the signature is made.
                    if (!FajlZaPotpisVerifikaciju.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(false))
                    {
                        opResponse.ErrorDescription += "Greska UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju";
                        return opResponse;

                    }

                    InfoOGresci = "";
                    string imePotpisnika = "";

                    SigningFunctions.opResponse.AdditionalInfo += " *** Proveravamo sertifikat: " + SignerCertificateSa.cert.FriendlyName + " Thumbprint: " + SignerCertificateSa.cert.Thumbprint;
                    // The revocation check runs for each file at SadasnjeVremeLokalno, so each
                    // file in a batch triggers its own OCSP or CRL lookup. It has three outcomes:
                    // Revoked, Undetermined, or anything else, which counts as OK.
                    CRLCheck cRLCheck = new CRLCheck();
                    CRLCheck.DetailsOfRevokedCertificate detailsOfRevokedCertificate = cRLCheck.CertificateRevocationStatusOcspThenCrl(SignerCertificateSa.cert, SadasnjeVremeLokalno);

                    SigningFunctions.opResponse.AdditionalInfo += " *** Revocation status: " + detailsOfRevokedCertificate.OverallStatus.ToString();

                    if (detailsOfRevokedCertificate.OverallStatus == CRLCheck.RevocationOverallStatus.Revoked)
                    {
                        // The signer's name goes into imePotpisnika. InfoOGresci receives any
                        // error text from the helper.
                        Sertifikati.SubjectNameFromCert(SignerCertificateSa.cert, ref imePotpisnika, ref InfoOGresci);

                        // The status becomes Revocked, with a multi-line detail text built from
                        // messages 719, 722, 723, 729 and 730. It includes the check time, the
                        // signer, the serial number, the revocation time and the reason code. The
                        // status test below then takes its failure branch.
                        Sertifikati.PostaviStatusSertifikata
                            (
                            enumStatusSertifikata.Revocked,
                            PocetniParametri.TXTPoruke[719] + ": " + SadasnjeVremeLokalno + Environment.NewLine +
                            PocetniParametri.TXTPoruke[722] + ": " + imePotpisnika + Environment.NewLine +
                            PocetniParametri.TXTPoruke[723] + ": " + SignerCertificateSa.cert.SerialNumber + Environment.NewLine +
                            PocetniParametri.TXTPoruke[729] + ": " + detailsOfRevokedCertificate.revocationDateTime + Environment.NewLine +
                            PocetniParametri.TXTPoruke[730] + ": " + detailsOfRevokedCertificate.revocationReasonCode,                                
                            ref SignerCertificateSa
                            );
                    }
                    else if (detailsOfRevokedCertificate.OverallStatus == CRLCheck.RevocationOverallStatus.Undetermined)
                    {
                        // OCSP i CRL oba nedostupni — obustaviti potpisivanje.
                        SigningFunctions.opResponse.AdditionalInfo += " *** Status opozvanosti se ne moze utvrditi - obustava.";
                        // When the status cannot be determined, signing stops. The static response
                        // is marked unsuccessful and the returned opResponse receives only the
                        // description.
                        SigningFunctions.opResponse.SigningStatus = "Not successful";
                        SigningFunctions.opResponse.IsSigningSuccessful = false;
                        opResponse.ErrorDescription += "Status sertifikata trenutno nije moguće utvrditi (OCSP/CRL nedostupni). Pokušajte kasnije.";
                        return opResponse;
                    }
                    else
                    {
                        // OK replaces the earlier OKToSign status. This is why the check below
                        // compares against OK, not OKToSign.
                        Sertifikati.PostaviStatusSertifikata(enumStatusSertifikata.OK, "", ref SignerCertificateSa);
                    }
                    
                    // This branch is reached after a Revoked result. It updates the shared
                    // certificate list so that later selections see the new status.
                    if (SignerCertificateSa.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OK)
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Sertifikat nije u redu: " + SignerCertificateSa.StatusSertifikata.BrojStatusa;
                        opResponse.ErrorDescription += " *** Sertifikat nije u redu: " + SignerCertificateSa.StatusSertifikata.BrojStatusa;

                        
                        // The entry found by thumbprint is removed and re-added with the new
                        // status under the same Key. When Key is null, the entries with a null key
                        // are the ones that match.
                        foreach (AllCollections postojeca in PocetniParametri.SpisakDozvoljenihSertifikata.ToList())
                        {
                            if (postojeca.Key == Key)
                            {
                                PocetniParametri.SpisakDozvoljenihSertifikata.Remove(postojeca);
                            }
                        }

                        SignerCertificateSa.StatusSertifikata.IdPoruke = 719;

                        AllCollections stavka = new AllCollections();
                        stavka.Item = SignerCertificateSa;
                        stavka.Key = Key;

                        PocetniParametri.SpisakDozvoljenihSertifikata.Add(stavka);

                        // ExitCode and ErrorCode 719 are set on the static
                        // SigningFunctions.opResponse. The returned opResponse keeps
                        // PocetniParametri.ExitCodeGreska.
                        SigningFunctions.opResponse.SigningStatus = "Not successful";
                        SigningFunctions.opResponse.IsSigningSuccessful = false;
                        SigningFunctions.opResponse.ExitCode = 719;
                        opResponse.ErrorDescription += PocetniParametri.TXTPoruke[719];
                        SigningFunctions.opResponse.ErrorCode = "719";
                        return opResponse;
                    }                        
                    SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode NoviPotpis.Potpisi ";

                    var response = new SigningResponse();

                    try
                    {
                        // The UTC time is passed in, and xmlDocument is passed by reference. The new
                        // signature is added into xmlDocument, which is saved below.
                        response = NoviPotpis.Potpisi(FajlZaPotpisVerifikaciju.OznakaNovogPotpisa, ref xmlDocument, SadasnjeVremeUTC, includeTimestamp, TSA);
                        if (!response.IsSigningSuccessful)
                        {
                            // The signer's own error text is appended to whatever descriptions
                            // have already been collected.
                            opResponse.ErrorDescription += response.ErrorDescription;
                            return opResponse;
                        }
                    }
                    catch (Exception ex)
                    {
                        // The rethrown exception is caught by the outer catch of this method,
                        // which logs it and returns the failure response.
                        throw ex;
                    }

                    // VremeIsteklo is a flag on the signature object. It is cleared here before
                    // returning with message 738, and the document is not saved.
                    if (NoviPotpis.VremeIsteklo)
                    {
                        NoviPotpis.VremeIsteklo = false;
                        opResponse.ErrorDescription += PocetniParametri.TXTPoruke[738];
                        return opResponse;
                    }

                    SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju ";

                    // The file is checked once more after signing and before the signed document
                    // is written to disk.
                    if (!FajlZaPotpisVerifikaciju.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(false))
                    {
                        opResponse.ErrorDescription += "Greska: UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju ";
                        return opResponse;

                    }

                    SigningFunctions.opResponse.AdditionalInfo += " *** Poziv metode SnimiXMLFajl ";

                    // The signed document is written to XMLPotpisFajlPath. Files earlier in the
                    // loop stay saved even if a later step or a later file fails.
                    if (!XMLOperations.SnimiXMLFajl(FajlZaPotpisVerifikaciju.XMLPotpisFajlPath, xmlDocument))
                    {
                        opResponse.ErrorDescription += "Greska: SnimiXMLFajl ";
                        return opResponse;
                    }

                    // PrviPotpis is cleared, so a later signing of this file loads the saved file
                    // instead of the empty template. The check with true that follows runs after
                    // the file has been saved, so a failure there returns with the new signature
                    // already on disk.
                    FajlZaPotpisVerifikaciju.PrviPotpis = false;
                    if (!FajlZaPotpisVerifikaciju.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(true))
                    {
                        opResponse.ErrorDescription += "Greska: UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju ";
                        return opResponse;
                    }

                    //Novi potpis se dodaje u spisak prethodnih potpisa fajla
                    AllCollections stavkaPotpisa = new AllCollections();
                    stavkaPotpisa.Item = NoviPotpis;
                    // The key is the next number in the list. For example, two earlier signatures
                    // give the new one the key "3".
                    stavkaPotpisa.Key = System.Convert.ToString(FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa.Count + 1);
                    FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa.Add(stavkaPotpisa);
                    FajlZaPotpisVerifikaciju.PrviPotpis = false;
                    // The final status is recomputed so that KonacanStatusPrethodnihPotpisa
                    // includes the new signature. The pre-check of the next call reads that
                    // status.
                    if (!FajlZaPotpisVerifikaciju.UtvrdjivanjeKonacnogStatusaPrethodnihPotpisa())
                    {
                        opResponse.ErrorDescription += "Greska: UtvrdjivanjeKonacnogStatusaPrethodnihPotpisa ";
                        return opResponse;
                    }
                }

                // Success is reported only when every file has been signed, saved and recorded.
                IzlazniKod = PocetniParametri.ExitCodeBezKomitmenta;
                opResponse.IsSigningSuccessful = true;
                opResponse.SigningStatus = "Successful";
                opResponse.ExitCode = IzlazniKod;
            }
            catch (Exception ex)
            {
                // Exceptions end up here, including the AggregateException from the time wait and
                // the rethrown signer errors. The message is logged and opResponse is returned
                // with its failure values.
                SigningFunctions.opResponse.AdditionalInfo += " *** Doslo je do greske u metodi Potpisi: " + ex.Message;
            }
            return opResponse;
        }

        private void PromeniVelicinu()
        {
        }

        private void btnPogledajPolisuSertifikata_Click(object sender, EventArgs e)
        {
           
        }

        private void btnPogledajDokumentaciju_Click(object sender, EventArgs e)
        {
        }
        
        private bool PopuniLabele()
        {
            bool ret = false;

            try {  
                
                ret = true;
                return ret;
            }
            catch (Exception)
            {
            }
            return ret;
        }

        private void Button1_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Loads the file with PreserveWhitespace, because XML signature digests cover whitespace
        /// exactly as it was signed. It then checks the first Signature element in the XMLDSig
        /// namespace. CheckSignature() with no key argument verifies against the key given in the
        /// signature's KeyInfo and returns false on a mismatch. A file with no such element makes
        /// LoadXml receive null and throw.
        /// </summary>
        public bool VerifyDetachedSignature(string Name)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.PreserveWhitespace = true;
            xmlDocument.Load(Name);

            SignedXml signedXml = new System.Security.Cryptography.Xml.SignedXml(xmlDocument);
            XmlNodeList xmlNodeList = xmlDocument.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#");
            signedXml.LoadXml((XmlElement)xmlNodeList[0]);

            return signedXml.CheckSignature();
        }

        /// <summary>
        /// Follows the same checks as Potpisi but calls XAdES_EPES.PotpisiWebStart. It neither
        /// saves the document nor records the signature on the file object. Errors are returned in
        /// a new PotpisiWebStartResponse, and exceptions are logged and rethrown. On success it
        /// returns the signature file path of the last file processed.
        /// </summary>
        public PotpisiWebStartResponse PotpisiWeb(SignaturePolicy selektovanaPolisa, SignaturePolicy.structCommitment selektovaniKomitment, SertifikatSaStatusom selektovaniSertifikat, bool includeTimestamp, string timeServers, string TSA)
        {
            try {
                var potpisiWebStartResponse = new PotpisiWebStartResponse();
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u metodu PotpisiWeb.";

                var SignaturePolicy = selektovanaPolisa;
                var commitment = selektovaniKomitment;
                var SignerCertSaStatusom = selektovaniSertifikat;
                DateTime prazanDatum = new DateTime();

                // The pre-check is the same as in Potpisi, but the failure text is fixed and
                // Success is set to false explicitly.
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    if (!(((FajlZaPotpisVerifikaciju)stavkaFajla.Item).KonacanStatusPrethodnihPotpisa.BrojStatusa == Statusi.enumStatusGrupePotpisa.UspesnaVerifikacijaSvihPotpisa |
                        ((FajlZaPotpisVerifikaciju)stavkaFajla.Item).KonacanStatusPrethodnihPotpisa.BrojStatusa == Statusi.enumStatusGrupePotpisa.NijeIstekaoGracePeriod |
                        ((FajlZaPotpisVerifikaciju)stavkaFajla.Item).SpisakPrethodnihPotpisa.Count == 0))
                    {
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Greska pri proveri prethodnih potpisa.";
                        return potpisiWebStartResponse;
                    };
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Proverili smo prethodne potpise. ";
                
                // Key stays null throughout this method, so the list update in the not-OK branch
                // below works on entries whose key is null.
                String Key = null;

                //Ponovo se proverava status izabranog sertifikata. U slucaju da je status nepovoljan dalji rad se obustavlja.
                if (selektovaniSertifikat.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OKToSign)
                {
                    potpisiWebStartResponse.ErrorDescription += PocetniParametri.TXTPoruke[196];    //Selektovan sertifikat nema status OKToSign
                    return potpisiWebStartResponse;
                }

                // The retry loop is the same as in Potpisi: up to 3 attempts of 5000 ms each, with
                // DateTime.UtcNow as the fallback.
                int maxAttempts = 3;
                bool success = false;
                DateTime timeNow = DateTime.Now;

                for (int i = 0; i < maxAttempts && !success; i++)
                { 
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Zovemo GetNetworkTime za timeServer:  " + timeServers;

                    Task<DateTime> timeTask = Task.Run(() => NtpClient.GetNetworkTime(timeServers));

                    if (timeTask.Wait(TimeSpan.FromMilliseconds(5000)))
                    {
                        timeNow = timeTask.Result;
                        success = true;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += "USPESNO";
                    }
                    else
                    {
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " TIMEOUT (pokušaj " + (i + 1) + "/" + maxAttempts + ")";
                    }
                }

                //Ako i posle nekoliko pokusaja nismo uspeli time postavi se lokalno vreme
                if (!success)
                {
                    timeNow = DateTime.UtcNow;
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Svi pokušaji neuspešni, koristim lokalno vreme";
                }

                SadasnjeVremeUTC = timeNow;
                // SadasnjeVremeLokalno is copied from the UTC field, so both hold the same
                // instant.
                SadasnjeVremeLokalno = SadasnjeVremeUTC;

                //Ponovo se utvrdjuje status fajlova za potpisivanje
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    // Unlike in Potpisi, this re-check passes no algorithm argument.
                    if (!((FajlZaPotpisVerifikaciju)stavkaFajla.Item).UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(false))
                    {
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Greska pri pozivu UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju.";
                        return potpisiWebStartResponse;
                    }
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Ponovo smo proverili fajl i on je u redu.";

                List<AllCollections> rf = new List<AllCollections>();
                XAdES_EPES.Referenca uriAndPath = new XAdES_EPES.Referenca();
                XAdES_EPES NoviPotpis = new XAdES_EPES();
                // This path is overwritten for each file, so with two files the response returns
                // the path of the second.
                var xMLPotpisFajlPath = "";

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Ukupno Fajlova za potpisivanje: " + param.FajloviZaPotpisivanje.Count;
                //Ukoliko je za potpisivanje izabrano vise fajlova vrsi se potpisivanje za svaki
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u foreach petlju. ";
                    FajlZaPotpisVerifikaciju FajlZaPotpisVerifikaciju = (FajlZaPotpisVerifikaciju)stavkaFajla.Item;
                    xMLPotpisFajlPath = FajlZaPotpisVerifikaciju.XMLPotpisFajlPath;
                    NoviPotpis = new XAdES_EPES();
                    NoviPotpis.param = param;

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo polisu potpisa.";
                    // The policy is set only when one was given. With a null policy, NoviPotpis
                    // keeps whatever its own PolisaPotpisa holds.
                    if (SignaturePolicy != null)
                    {
                        NoviPotpis.PolisaPotpisa = SignaturePolicy;
                    }

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo komitmenta.";
                    NoviPotpis.Commitment = commitment;
                    NoviPotpis.SignerCertSaStatusom = SignerCertSaStatusom;

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Pokusavam da pristupim NoviPotpis.SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper().";
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += "*** Radimo switch prema algoritmu SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper(): " + NoviPotpis.SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper();

                    // The mapping is the same as in Potpisi. A name with no matching case leaves
                    // param.HashAlgoritam and PocetniParametri.HashAlgoritam as they were.
                    switch (NoviPotpis.SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA1;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA224;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA256;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA384;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA512;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3256;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3384;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3512;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }

                    XmlDocument xmlDocument = new XmlDocument();
                    // As in Potpisi, PrviPotpis chooses between the empty template and the saved
                    // signature file. This method never changes PrviPotpis.
                    if (FajlZaPotpisVerifikaciju.PrviPotpis)
                    {
                        xmlDocument.LoadXml(FajlZaPotpisVerifikaciju.SignatursEmpty);    //Ako je ovo prvi potpis ucitava se prazan Signatures element
                    }
                    else
                    {
                        xmlDocument.Load(FajlZaPotpisVerifikaciju.XMLPotpisFajlPath);    //Ako postoje prethodni potpisi ucitava se postojeci fajl sa potpisima
                    }

                    uriAndPath.URI = FajlZaPotpisVerifikaciju.SadrzajFajl;
                    uriAndPath.Path = FajlZaPotpisVerifikaciju.SadrzajFajlPath;
                    uriAndPath.HASH = FajlZaPotpisVerifikaciju.SadrzajFajlHashValue;

                    AllCollections Ref = new AllCollections();
                    Ref.Item = uriAndPath;
                    rf = new List<AllCollections>();
                    rf.Add(Ref);
                    NoviPotpis.FileReferences = rf;

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** SpisakPrethodnihPotpisa: " + FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa.Count;
                    // Counter references are built the same way as in Potpisi, one for each
                    // earlier signature, each carrying only its SignatureValueID.
                    if (FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa.Count != 0)
                    {
                        rf = new List<AllCollections>();

                        foreach (AllCollections prethodni in FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa)
                        {
                            XAdES_EPES prethodniPotpis = (XAdES_EPES)prethodni.Item;
                            //Upisuje se vrednost SignatureValue taga prethodnog potpisa

                            uriAndPath.URI = prethodniPotpis.SignatureValueID;
                            uriAndPath.Path = "";
                            uriAndPath.HASH = "";

                            AllCollections counterRef = new AllCollections();
                            counterRef.Item = uriAndPath;

                            rf.Add(counterRef);
                        }
                        NoviPotpis.CounterReferences = rf;
                    }

                    // The same time-ordering rule applies. A signature with default(DateTime) is
                    // skipped, and an earlier new time stops the run.
                    foreach (AllCollections prethodni in FajlZaPotpisVerifikaciju.SpisakPrethodnihPotpisa)
                    {
                        XAdES_EPES prethodniPotpis = (XAdES_EPES)prethodni.Item;
                        //Poslednja provera da li je vreme potpisivanja novog potpisa posle vremena potpisivanja prethodnog potpisa
                        if (prethodniPotpis.DatumPotpisaLokal.CompareTo(prazanDatum) != 0 && SadasnjeVremeLokalno.CompareTo(prethodniPotpis.DatumPotpisaLokal) < 0)
                        {
                            potpisiWebStartResponse.Success = false;
                            potpisiWebStartResponse.ErrorDescription = "Greska pri pozivu proveri vremena.";
                            return potpisiWebStartResponse;
                        }
                    }

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Poziv metode UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju ";
                    if (!FajlZaPotpisVerifikaciju.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(false))
                    {
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Greska pri pozivu UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju.";
                        return potpisiWebStartResponse;
                    }

                    string InfoOGresci = "";
                    string imePotpisnika = "";

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Proveravamo sertifikat: " + SignerCertSaStatusom.cert.FriendlyName + " Thumbprint: " + SignerCertSaStatusom.cert.Thumbprint;
                    CRLCheck cRLCheck = new CRLCheck();
                    // The revocation check runs per file at SadasnjeVremeLokalno, just as in
                    // Potpisi.
                    CRLCheck.DetailsOfRevokedCertificate detailsOfRevokedCertificate = cRLCheck.CertificateRevocationStatusOcspThenCrl(SignerCertSaStatusom.cert, SadasnjeVremeLokalno);

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Revocation status: " + detailsOfRevokedCertificate.OverallStatus.ToString();

                    if (detailsOfRevokedCertificate.OverallStatus == CRLCheck.RevocationOverallStatus.Revoked)
                    {
                        Sertifikati.SubjectNameFromCert(SignerCertSaStatusom.cert, ref imePotpisnika, ref InfoOGresci);

                        Sertifikati.PostaviStatusSertifikata
                            (
                            enumStatusSertifikata.Revocked,
                            PocetniParametri.TXTPoruke[719] + ": " + SadasnjeVremeLokalno + Environment.NewLine +
                            PocetniParametri.TXTPoruke[722] + ": " + imePotpisnika + Environment.NewLine +
                            PocetniParametri.TXTPoruke[723] + ": " + SignerCertSaStatusom.cert.SerialNumber + Environment.NewLine +
                            PocetniParametri.TXTPoruke[729] + ": " + detailsOfRevokedCertificate.revocationDateTime + Environment.NewLine +
                            PocetniParametri.TXTPoruke[730] + ": " + detailsOfRevokedCertificate.revocationReasonCode,
                            ref SignerCertSaStatusom
                            );

                        // A revoked certificate returns at once with this text. Its Revocked
                        // status has been stored through ref on the local SignerCertSaStatusom.
                        potpisiWebStartResponse.ErrorDescription = "Sertifikat je opozvan";
                        return potpisiWebStartResponse;
                    }
                    else if (detailsOfRevokedCertificate.OverallStatus == CRLCheck.RevocationOverallStatus.Undetermined)
                    {
                        // OCSP i CRL oba nedostupni — obustaviti potpisivanje.
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Status opozvanosti se ne moze utvrditi - obustava.";
                        // The static web response is marked unsuccessful. The returned response
                        // carries only the description.
                        SigningFunctions.webApiXadesStartResponse.SigningStatus = "Not successful";
                        SigningFunctions.webApiXadesStartResponse.IsSigningSuccessful = false;
                        potpisiWebStartResponse.ErrorDescription = "Status sertifikata trenutno nije moguće utvrditi (OCSP/CRL nedostupni). Pokušajte kasnije.";
                        return potpisiWebStartResponse;
                    }
                    else
                    {
                        // OK replaces OKToSign on the local certificate, and the check below tests
                        // for OK.
                        Sertifikati.PostaviStatusSertifikata(enumStatusSertifikata.OK, "", ref SignerCertSaStatusom);
                    }

                    // Reached only when the status after the revocation step is not OK. It sets
                    // exit code 719 on the static web response and appends message 719.
                    if (SignerCertSaStatusom.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OK)
                    {
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Sertifikat nije u redu: " + SignerCertSaStatusom.StatusSertifikata.BrojStatusa;
                        potpisiWebStartResponse.ErrorDescription += " *** Sertifikat nije u redu: " + SignerCertSaStatusom.StatusSertifikata.BrojStatusa;

                        foreach (AllCollections postojeca in PocetniParametri.SpisakDozvoljenihSertifikata.ToList())
                        {
                            if (postojeca.Key == Key)
                            {
                                PocetniParametri.SpisakDozvoljenihSertifikata.Remove(postojeca);
                            }
                        }

                        SignerCertSaStatusom.StatusSertifikata.IdPoruke = 719;

                        AllCollections stavka = new AllCollections();
                        stavka.Item = SignerCertSaStatusom;
                        stavka.Key = Key;

                        PocetniParametri.SpisakDozvoljenihSertifikata.Add(stavka);

                        SigningFunctions.webApiXadesStartResponse.SigningStatus = "Not successful";
                        SigningFunctions.webApiXadesStartResponse.IsSigningSuccessful = false;
                        SigningFunctions.webApiXadesStartResponse.ExitCode = 719;
                        potpisiWebStartResponse.ErrorDescription += PocetniParametri.TXTPoruke[719];
                        return potpisiWebStartResponse;
                    }

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Poziv metode NoviPotpis.PotpisiWebStart ";

                    try
                    {
                        // The object returned by PotpisiWebStart replaces the local response, so
                        // earlier values in it are dropped. The signed xmlDocument is not saved in
                        // this method.
                        potpisiWebStartResponse = NoviPotpis.PotpisiWebStart(FajlZaPotpisVerifikaciju.OznakaNovogPotpisa, ref xmlDocument, SadasnjeVremeUTC, includeTimestamp, TSA);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    // A failure from PotpisiWebStart is returned unchanged, with its own
                    // description.
                    if (!potpisiWebStartResponse.Success)
                    {
                        return potpisiWebStartResponse;
                    }

                    // The time flag is cleared, and the run stops with a fixed message and Success
                    // set to false.
                    if (NoviPotpis.VremeIsteklo)
                    {
                        NoviPotpis.VremeIsteklo = false;
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Potpisivanje obustavljeno zbog predugog cekanja. Molim Vas ponovite postupak."; //Ako predugo traje generisanje potpisa
                        return potpisiWebStartResponse;
                    }
                }

                // Success is set only after every file has gone through PotpisiWebStart. The path
                // is the one taken from the last file.
                potpisiWebStartResponse.Success = true;
                potpisiWebStartResponse.XMLPotpisFajlPath = xMLPotpisFajlPath;

                return potpisiWebStartResponse;
            }
            catch (Exception ex)
            {
                // The exception is logged to the static web response and then passed on to the
                // caller.
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Doslo je do greske u metodi PotpisiWeb: " + ex.Message;
                throw ex;
            }
        }


        /// <summary>
        /// PotpisiWebXml metoda potpisuje XML sadržaj bez čitanja fajla sa potpisima i vraća <Signatures> element sa potpisom kao string.
        /// </summary>
        public PotpisiWebStartResponse PotpisiWebXml(SignaturePolicy selektovanaPolisa, SignaturePolicy.structCommitment selektovaniKomitment, SertifikatSaStatusom selektovaniSertifikat, bool includeTimestamp, string timeServers, string TSA)
        {
            // Signs in-memory XML items. It skips the check of earlier signatures and the file
            // re-check, and it always starts from an empty Signatures template with no counter
            // references and no time-ordering check. Each item must already carry XmlContent and a
            // computed SadrzajFajlHashValue. Only the last item's signed Signatures element is
            // returned, as a string.
            try {
                var potpisiWebStartResponse = new PotpisiWebStartResponse();
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u metodu PotpisiWebXml.";

                var SignaturePolicy = selektovanaPolisa;
                var commitment = selektovaniKomitment;
                var SignerCertSaStatusom = selektovaniSertifikat;

                // The certificate must still be OKToSign. This is the same status check as in the
                // other signing methods.
                if (selektovaniSertifikat.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OKToSign)
                {
                    potpisiWebStartResponse.ErrorDescription += PocetniParametri.TXTPoruke[196];
                    return potpisiWebStartResponse;
                }

                // The time retry loop is the same as in Potpisi, including the DateTime.UtcNow
                // fallback.
                int maxAttempts = 3;
                bool success = false;
                DateTime timeNow = DateTime.Now;

                for (int i = 0; i < maxAttempts && !success; i++)
                {
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Zovemo GetNetworkTime za timeServer:  " + timeServers;

                    Task<DateTime> timeTask = Task.Run(() => NtpClient.GetNetworkTime(timeServers));

                    if (timeTask.Wait(TimeSpan.FromMilliseconds(5000)))
                    {
                        timeNow = timeTask.Result;
                        success = true;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += "USPESNO";
                    }
                    else
                    {
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " TIMEOUT (pokušaj " + (i + 1) + "/" + maxAttempts + ")";
                    }
                }

                //Ako i posle nekoliko pokusaja nismo uspeli time postavi se lokalno vreme
                if (!success)
                {
                    timeNow = DateTime.UtcNow;
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Svi pokušaji neuspešni, koristim lokalno vreme";
                }

                SadasnjeVremeUTC = timeNow;
                SadasnjeVremeLokalno = timeNow;

                List<AllCollections> rf = new List<AllCollections>();
                XAdES_EPES.Referenca uriAndPath = new XAdES_EPES.Referenca();
                XAdES_EPES NoviPotpis = new XAdES_EPES();
                string potpisaniXmlSadrzaj = "";

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Ukupno XML-ova za potpisivanje: " + param.FajloviZaPotpisivanje.Count;

                // Obrada svakog XML sadržaja
                foreach (AllCollections stavkaFajla in param.FajloviZaPotpisivanje)
                {
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Usli smo u foreach petlju.";

                    FajlZaPotpisVerifikaciju FajlZaPotpisVerifikaciju = (FajlZaPotpisVerifikaciju)stavkaFajla.Item;

                    // Proveravamo da li XML sadržaj postoji
                    if (string.IsNullOrEmpty(FajlZaPotpisVerifikaciju.XmlContent))
                    {
                        // A null or empty XmlContent stops the whole batch, including the items
                        // after it.
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "XML sadržaj je prazan.";
                        return potpisiWebStartResponse;
                    }

                    NoviPotpis = new XAdES_EPES();
                    NoviPotpis.param = param;

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo polisu potpisa.";
                    // The policy is set only when one was given, as in PotpisiWeb.
                    if (SignaturePolicy != null)
                    {
                        NoviPotpis.PolisaPotpisa = SignaturePolicy;
                    }

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postavljamo komitmenta.";
                    NoviPotpis.Commitment = commitment;
                    NoviPotpis.SignerCertSaStatusom = SignerCertSaStatusom;

                    // The switch below maps the certificate's signature algorithm name in the same
                    // way as in Potpisi.
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Odredjujemo hash algoritam.";

                    // Odredjujemo hash algoritam
                    switch (NoviPotpis.SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA1;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA224;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA256;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA384;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA512;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3256;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3384;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3512;
                            PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }

                    XmlDocument xmlDocument = new XmlDocument();

                    // Each item gets a new document built from SignatursEmpty, so the earlier
                    // signatures of a file are never loaded here.
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Kreiramo novi <Signatures> wrapper.";

                    // Uvek se ucitava prazan Signatures element
                    xmlDocument.LoadXml(FajlZaPotpisVerifikaciju.SignatursEmpty);


                    // Setujemo reference na dokument
                    uriAndPath.URI = ""; // Prazna ukoliko je POTPIS U STRING-u:
                    uriAndPath.Path = ""; // Prazna ukoliko je POTPIS U STRING-u:

                    // Proveravamo da li je hash XML sadržaja izračunat
                    if (string.IsNullOrEmpty(FajlZaPotpisVerifikaciju.SadrzajFajlHashValue))
                    {
                        // This method does not compute the hash. It must be filled in beforehand,
                        // otherwise the item fails with the message that names the method expected
                        // to do it.
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Hash vrednost XML sadržaja nije izračunata. Proverite poziv UtvrdjivanjeStatusaXmlStringaZaPotpisVerifikaciju.";
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** GREŠKA: SadrzajFajlHashValue je prazan!";
                        return potpisiWebStartResponse;
                    }
                    // HASH is the only filled field of the reference; URI and Path stay empty.
                    uriAndPath.HASH = FajlZaPotpisVerifikaciju.SadrzajFajlHashValue;
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Hash XML dokumenta: " + FajlZaPotpisVerifikaciju.SadrzajFajlHashValue;

                    AllCollections Ref = new AllCollections();
                    Ref.Item = uriAndPath;
                    // The reference list holds just this single entry, and CounterReferences is
                    // never set in this method.
                    rf = new List<AllCollections>();
                    rf.Add(Ref);
                    NoviPotpis.FileReferences = rf;

                    // Proveravamo sertifikat (isti test kao i u drugim metodama)
                    string InfoOGresci = "";
                    string imePotpisnika = "";

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Proveravamo sertifikat: " + SignerCertSaStatusom.cert.FriendlyName;
                    CRLCheck cRLCheck = new CRLCheck();
                    // The revocation check runs per item at SadasnjeVremeLokalno.
                    CRLCheck.DetailsOfRevokedCertificate detailsOfRevokedCertificate = cRLCheck.CertificateRevocationStatusOcspThenCrl(SignerCertSaStatusom.cert, SadasnjeVremeLokalno);

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Revocation status: " + detailsOfRevokedCertificate.OverallStatus.ToString();

                    if (detailsOfRevokedCertificate.OverallStatus == CRLCheck.RevocationOverallStatus.Revoked)
                    {
                        Sertifikati.SubjectNameFromCert(SignerCertSaStatusom.cert, ref imePotpisnika, ref InfoOGresci);

                        // The detail lines here are joined with "\n" instead of
                        // Environment.NewLine.
                        Sertifikati.PostaviStatusSertifikata(
                            enumStatusSertifikata.Revocked,
                            $"{PocetniParametri.TXTPoruke[719]}: {SadasnjeVremeLokalno}\n" +
                            PocetniParametri.TXTPoruke[722] + ": " + imePotpisnika + "\n" +
                            PocetniParametri.TXTPoruke[723] + ": " + SignerCertSaStatusom.cert.SerialNumber + "\n" +
                            $"{PocetniParametri.TXTPoruke[729]}: {detailsOfRevokedCertificate.revocationDateTime}\n" +
                            $"{PocetniParametri.TXTPoruke[730]}: {detailsOfRevokedCertificate.revocationReasonCode}",
                            ref SignerCertSaStatusom
                        );

                        potpisiWebStartResponse.ErrorDescription = "Sertifikat je opozvan.";
                        return potpisiWebStartResponse;
                    }
                    else if (detailsOfRevokedCertificate.OverallStatus == CRLCheck.RevocationOverallStatus.Undetermined)
                    {
                        // OCSP i CRL oba nedostupni — obustaviti potpisivanje.
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Status opozvanosti se ne moze utvrditi - obustava.";
                        SigningFunctions.webApiXadesStartResponse.SigningStatus = "Not successful";
                        SigningFunctions.webApiXadesStartResponse.IsSigningSuccessful = false;
                        // Unlike in PotpisiWeb, Success is set to false explicitly here.
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Status sertifikata trenutno nije moguće utvrditi (OCSP/CRL nedostupni). Pokušajte kasnije.";
                        return potpisiWebStartResponse;
                    }
                    else
                    {
                        Sertifikati.PostaviStatusSertifikata(enumStatusSertifikata.OK, "", ref SignerCertSaStatusom);
                    }

                    // This branch leaves PocetniParametri.SpisakDozvoljenihSertifikata unchanged
                    // and only reports exit code 719.
                    if (SignerCertSaStatusom.StatusSertifikata.BrojStatusa != enumStatusSertifikata.OK)
                    {
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Sertifikat nije u redu: " + SignerCertSaStatusom.StatusSertifikata.BrojStatusa;
                        potpisiWebStartResponse.ErrorDescription += "Sertifikat nije u redu.";
                        SigningFunctions.webApiXadesStartResponse.SigningStatus = "Not successful";
                        SigningFunctions.webApiXadesStartResponse.IsSigningSuccessful = false;
                        SigningFunctions.webApiXadesStartResponse.ExitCode = 719;
                        potpisiWebStartResponse.ErrorDescription += PocetniParametri.TXTPoruke[719];
                        return potpisiWebStartResponse;
                    }

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Poziv metode NoviPotpis.PotpisiWebStartXml.";

                    try
                    {
                        // Every item is signed with the fixed label "1". Each item has its own
                        // template document, so the labels do not meet inside one document.
                        potpisiWebStartResponse = NoviPotpis.PotpisiWebStartXml("1", ref xmlDocument, SadasnjeVremeUTC, includeTimestamp, TSA);
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                    if (!potpisiWebStartResponse.Success)
                    {
                        return potpisiWebStartResponse;
                    }

                    // After this check, the document's OuterXml overwrites potpisaniXmlSadrzaj.
                    // With several items, only the last item's Signatures element survives the
                    // loop.
                    if (NoviPotpis.VremeIsteklo)
                    {
                        NoviPotpis.VremeIsteklo = false;
                        potpisiWebStartResponse.Success = false;
                        potpisiWebStartResponse.ErrorDescription = "Potpisivanje obustavljeno zbog predugog cekanja.";
                        return potpisiWebStartResponse;
                    }

                    // Konvertuj potpisani XmlDocument u string
                    potpisaniXmlSadrzaj = xmlDocument.OuterXml;
                }

                // Uspešno potpisivanje
                potpisiWebStartResponse.Success = true;

                // Vraćamo samo <Signatures> tag sa potpisom (ne ceo dokument)
                if (!string.IsNullOrEmpty(potpisaniXmlSadrzaj))
                {
                    // Only the Signatures element built from the template is returned; the signed
                    // XML content itself is not included.
                    potpisiWebStartResponse.XmlSignedContent = potpisaniXmlSadrzaj;
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Vratili smo <Signatures> tag sa potpisom. Dužina: " + potpisaniXmlSadrzaj.Length;
                }
                else
                {
                    // This also covers an empty FajloviZaPotpisivanje. The loop never runs,
                    // potpisaniXmlSadrzaj stays "", and the result is a failure with this message.
                    potpisiWebStartResponse.Success = false;
                    potpisiWebStartResponse.ErrorDescription = "Potpisan XML sadržaj je prazan.";
                }

                return potpisiWebStartResponse;
            }
            catch (Exception ex)
            {
                // The exception is logged to the static web response and then passed on to the
                // caller.
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Greska u metodi PotpisiWebXml: " + ex.Message;
                throw ex;
            }
        }
    }
}
