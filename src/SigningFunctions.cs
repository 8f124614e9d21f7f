/*
 * Lists the current user's personal certificates that qualify for signing, and drives PAdES
 * signing of PDF files, XAdES signing of XML files, a two-step web XAdES flow and removal of
 * signatures. Each signing, start or removal call begins by storing a fresh response object in a
 * per-thread slot and filling it as it goes. The XML paths load the instance's SigningParameters,
 * choose a hash algorithm from the certificate's signature algorithm name, check each queued file
 * and hand the last checked file to Potpisivanje. The parameterless-request Sign overload skips
 * the loading step and uses whatever param already holds. In the web flow, WebSignStart or
 * WebSignStartXml returns bytes to sign and an in-progress XML document, and WebSignEnd or
 * WebSignEndXml then finishes it with a signature value. The instance fields param and f carry
 * state from one call to the next, while either listing method rebuilds the static certificate
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    /// <summary>
    /// Entry point for listing signing certificates, signing PDF and XML files, two-step web
    /// signing and removing signatures. The certificate list is static, so every instance and every
    /// call shares it. Each operation starts its own response object on its own thread.
    /// </summary>
    public class SigningFunctions
    {
        public DateTime SadasnjeVremeUTC;
        /// <summary>
        /// Set at the start of each listing and passed to every chain check in it, so all
        /// certificates in one listing are judged against the same moment.
        /// </summary>
        public DateTime SadasnjeVremeLokalno;
        /// <summary>
        /// The file being signed or checked. Each loop over param.FajloviZaPotpisivanje leaves the
        /// last item here, and it keeps that value into later calls on the same instance; the
        /// constructor gives it a starting object.
        /// </summary>
        public FajlZaPotpisVerifikaciju f;
        /// <summary>
        /// One parameter set per instance, reused by every call. SetParameters or SetParametersXml
        /// reload it, while the hash algorithm is overwritten only when a certificate's algorithm
        /// name matches a case in the switches below.
        /// </summary>
        SigningParameters param = new SigningParameters();
        /// <summary>
        /// Each listing method assigns a new list here rather than clearing the old one, so a
        /// reference taken before a relisting keeps the old entries. It holds the same entry
        /// objects as PocetniParametri.SpisakDozvoljenihSertifikata, but without their keys.
        /// </summary>
        public static List<PocetniParametri.SertifikatSaStatusom> SpisakDozvoljenihSertifikata = new List<PocetniParametri.SertifikatSaStatusom>();
        /// <summary>
        /// Per-thread backing store; a [ThreadStatic] field starts as null on every thread, so the
        /// opResponse getter creates a response on first use there.
        /// </summary>
        [ThreadStatic] private static SigningResponse tekuciOdgovor;
        /// <summary>
        /// Backing store for webApiXadesStartResponse, kept per thread in the same way.
        /// </summary>
        [ThreadStatic] private static WebApiXadesStartResponse tekuciWebOdgovor;
        /// <summary>
        /// The response of the operation running on this thread. Sign, Delete and the PDF
        /// signature removals start a new one and hand it back, so the object a caller received
        /// earlier keeps its result.
        /// </summary>
        public static SigningResponse opResponse { get => tekuciOdgovor ??= new SigningResponse(); set => tekuciOdgovor = value; }
        /// <summary>
        /// The same for WebSignStart and WebSignStartXml, each of which starts a new one.
        /// </summary>
        public static WebApiXadesStartResponse webApiXadesStartResponse { get => tekuciWebOdgovor ??= new WebApiXadesStartResponse(); set => tekuciWebOdgovor = value; }

        /// <summary>
        /// Fills the status and error tables on every construction, then gives f a starting object
        /// so it holds a value before any file is loaded.
        /// </summary>
        public SigningFunctions()
        {
            Statusi.PopuniSveStatuseIGreske();
            f = new FajlZaPotpisVerifikaciju();
        }

        /// <summary>
        /// Rebuilds both static certificate lists and returns a progress log of '***'-marked steps
        /// rather than the list itself. A certificate is kept only if it has the digital signature
        /// and non-repudiation key usages, matches a template in PocetniParametri.TemplateSpisak,
        /// has a private key and passes the chain check. Failures to open the store or read its
        /// certificates are written into the log, not thrown.
        /// </summary>
        public string PopuniListuSertifikata()
        {
            string izlaz;

            SadasnjeVremeLokalno = DateTime.Now.ToLocalTime();
            izlaz = "";

            try
            {
                // Both lists are replaced before the scan, so if the scan throws partway, they
                // hold only the certificates accepted up to that point.
                SpisakDozvoljenihSertifikata = new List<PocetniParametri.SertifikatSaStatusom>();
                PocetniParametri.SpisakDozvoljenihSertifikata = new List<AllCollections>();

                // Only the current user's personal ('My') store is searched; machine-wide stores
                // are not read.
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                X509Certificate2Collection certs = null;
                X509Certificate2 cert = null;
                int i = 0;
                int brojPrihvacenih = 0;
                PocetniParametri.SertifikatSaStatusom novi = new PocetniParametri.SertifikatSaStatusom();

                izlaz += "*** Otvaramo Store da procitamo sertifikate.";
                izlaz = izlaz + "*** Store: " + store.Name;
                izlaz = izlaz + "*** CurrentUser: " + StoreLocation.CurrentUser.ToString();
                try
                {
                    izlaz += "*** Zovemo Store.Open.";
                    store.Open(OpenFlags.ReadOnly);
                    izlaz += "*** Zovemo Store.Open.";
                }
                catch (Exception e)
                {
                    izlaz = izlaz + "*** Doslo je do greske pri pozivu Store.Open: " + e.Message;
                }
                try
                {
                    izlaz += "*** Kupimo Store.Certificates.";
                    certs = store.Certificates;
                    izlaz += "*** Kupimo Store.Certificates.";
                }
                catch (Exception e)
                {
                    izlaz = izlaz + "*** Doslo je do greske pri pozivu Store.Certificates: " + e.Message;
                }

                izlaz = izlaz + "*** Ima ukupno sertifikata: " + certs.Count.ToString();
                if (certs.Count > 0)
                {
                    // Runs from index 0 to Count-1. An empty store skips the loop, and the log is
                    // returned with both lists empty.
                    for (i = 0; i <= certs.Count - 1; i++)
                    {
                        cert = certs.Cast<X509Certificate2>().ElementAt(i);
                        izlaz = izlaz + "*** Proveravamo KeyUsage i Template za sertifikat: " + cert.FriendlyName;
                        // The non-short-circuit & evaluates every check for every certificate,
                        // even after one has already failed; all four must be true.
                        if (Sertifikati.SadrziDigitalSignatureInKeyUsage(cert) &
                            Sertifikati.SadrziNonRepudiationInKeyUsage(cert) &
                            Sertifikati.SadrziTemplate(cert, PocetniParametri.TemplateSpisak) &
                            cert.HasPrivateKey)
                        {
                            // A new entry is made for each accepted certificate, so the entries in
                            // the lists do not share state.
                            novi = new PocetniParametri.SertifikatSaStatusom();
                            brojPrihvacenih += 1;
                            novi.cert = cert;
                            // A certificate whose chain check fails is left out, with its key
                            // number given to the next one, and the scan goes on.
                            if (!Sertifikati.ProveriLanacSertifikata(ref novi, SadasnjeVremeLokalno))
                            {
                                brojPrihvacenih -= 1;
                                continue;
                            }
                            // The policy and QCS details are read into the same entry only after
                            // the chain check has passed.
                            Sertifikati.PopuniCertificatePoliciesFromCert(ref novi);
                            Sertifikati.PopuniQCSFromCert(ref novi);

                            AllCollections AC = new AllCollections();
                            AC.Item = novi;
                            // Keys count accepted certificates from 1. If A is accepted, B fails
                            // the chain check and C is accepted, A gets "1" and C gets "2", with
                            // no gap.
                            AC.Key = brojPrihvacenih.ToString();
                            izlaz = izlaz + "*** U spisak dozvoljenih sertifikata dodajemo sertifikat: " + cert.FriendlyName;
                            // The same entry object goes into both lists, so a change made through
                            // one list is seen through the other.
                            SpisakDozvoljenihSertifikata.Add(novi);
                            PocetniParametri.SpisakDozvoljenihSertifikata.Add(AC);
                        }

                    }
                }

            }
            catch (Exception e)
            {
                // When the exception is rethrown, the log built so far, including this line, does
                // not reach the caller.
                izlaz = izlaz + "*** Greska pri popuni liste sertifikata: " + e.Message;
                throw e;
            }
            return izlaz;
        }

        /// <summary>
        /// Same as PopuniListuSertifikata, except that the digital signature key usage is not
        /// required; non-repudiation, template, private key and the chain check still are. It
        /// resets and refills the same two static lists, so whichever listing ran last decides
        /// their content.
        /// </summary>
        public string PopuniListuSertifikataCG()
        {
            string izlaz;

            SadasnjeVremeLokalno = DateTime.Now.ToLocalTime();
            izlaz = "";

            try
            {
                SpisakDozvoljenihSertifikata = new List<PocetniParametri.SertifikatSaStatusom>();
                PocetniParametri.SpisakDozvoljenihSertifikata = new List<AllCollections>();

                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                X509Certificate2Collection certs = null;
                X509Certificate2 cert = null;
                int i = 0;
                int brojPrihvacenih = 0;
                PocetniParametri.SertifikatSaStatusom novi = new PocetniParametri.SertifikatSaStatusom();

                izlaz += "*** Otvaramo Store da procitamo sertifikate.";
                izlaz = izlaz + "*** Store: " + store.Name;
                izlaz = izlaz + "*** CurrentUser: " + StoreLocation.CurrentUser.ToString();
                try
                {
                    izlaz += "*** Zovemo Store.Open.";
                    store.Open(OpenFlags.ReadOnly);
                    izlaz += "*** Zovemo Store.Open.";
                }
                catch (Exception e)
                {
                    izlaz = izlaz + "*** Doslo je do greske pri pozivu Store.Open: " + e.Message;
                }
                try
                {
                    izlaz += "*** Kupimo Store.Certificates.";
                    certs = store.Certificates;
                    izlaz += "*** Kupimo Store.Certificates.";
                }
                catch (Exception e)
                {
                    izlaz = izlaz + "*** Doslo je do greske pri pozivu Store.Certificates: " + e.Message;
                }

                izlaz = izlaz + "*** Ima ukupno sertifikata: " + certs.Count.ToString();
                if (certs.Count > 0)
                {
                    for (i = 0; i <= certs.Count - 1; i++)
                    {
                        cert = certs.Cast<X509Certificate2>().ElementAt(i);
                        izlaz = izlaz + "*** Proveravamo KeyUsage i Template za sertifikat: " + cert.FriendlyName;
                        // Unlike the other listing, this condition has no digital signature key
                        // usage check, so certificates with only non-repudiation qualify.
                        if (Sertifikati.SadrziNonRepudiationInKeyUsage(cert) &
                            Sertifikati.SadrziTemplate(cert, PocetniParametri.TemplateSpisak) &
                            cert.HasPrivateKey)
                        {
                            novi = new PocetniParametri.SertifikatSaStatusom();
                            brojPrihvacenih += 1;
                            novi.cert = cert;
                            // As in the other listing, a chain failure leaves that certificate out.
                            if (!Sertifikati.ProveriLanacSertifikata(ref novi, SadasnjeVremeLokalno))
                            {
                                brojPrihvacenih -= 1;
                                continue;
                            }
                            Sertifikati.PopuniCertificatePoliciesFromCert(ref novi);
                            Sertifikati.PopuniQCSFromCert(ref novi);

                            AllCollections AC = new AllCollections();
                            AC.Item = novi;
                            AC.Key = brojPrihvacenih.ToString();
                            izlaz = izlaz + "*** U spisak dozvoljenih sertifikata dodajemo sertifikat: " + cert.FriendlyName;
                            SpisakDozvoljenihSertifikata.Add(novi);
                            PocetniParametri.SpisakDozvoljenihSertifikata.Add(AC);
                        }

                    }
                }

            }
            catch (Exception e)
            {
                izlaz = izlaz + "*** Greska pri popuni liste sertifikata: " + e.Message;
                throw e;
            }
            return izlaz;
        }

        /// <summary>
        /// Returns the subject name from Sertifikati.SubjectNameFromCert. On failure the error
        /// message comes back in its place, so a caller gets a string either way and cannot tell
        /// the two cases apart by type.
        /// </summary>
        public string GetIssuedToByCertificate(X509Certificate2 cert)
        {
            string retValue;
            string msg = null;

            retValue = "";
            if (!Sertifikati.SubjectNameFromCert(cert, ref retValue, ref msg))
                return msg;
            return retValue;
        }

        /// <summary>
        /// Takes the issuer's CN value and falls back to the full Issuer string when no part holds
        /// "CN=". For "CN=Example CA, O=Example, C=US" the split gives three parts, and only the
        /// first yields "Example CA". When several parts hold "CN=", the last one wins.
        /// </summary>
        public string GetIssuedByByCertifiacte(X509Certificate2 cert)
        {
            string retValue;
            string[] lista;

            int i = 0;

            retValue = cert.Issuer.Trim();
            lista = cert.IssuerName.Format(false).Split(',');
            for (i = 0; i <= lista.Length - 1; i++)
            {
                if (lista[i].LastIndexOf("CN=") != -1)
                    retValue = lista[i].Replace("CN=", "").Trim();
            }

            return retValue;
        }

        /// <summary>
        /// NotBefore is in local time. The time of day is dropped and the date is formatted with
        /// the current culture's short date pattern, so the text differs between machines with
        /// different settings.
        /// </summary>
        public string GetNotBeforeByCertificate(X509Certificate2 cert)
        {
            DateTime retValue;
            retValue = cert.NotBefore;
            retValue = retValue.Date;
            return retValue.ToShortDateString();
        }

        /// <summary>
        /// Same as GetNotBeforeByCertificate, applied to the end of validity.
        /// </summary>
        public string GetNotAfterByCertificate(X509Certificate2 cert)
        {
            DateTime retValue;
            retValue = cert.NotAfter;
            retValue = retValue.Date;
            return retValue.ToShortDateString();
        }

        /// <summary>
        /// Signs the files already queued in param without reading a request. It sets the hash
        /// algorithm from the certificate, checks each queued file and runs Potpisi on the last
        /// one. If any check fails, it returns early with nothing signed. No time server list is
        /// passed, and what Potpisi returns is not kept.
        /// </summary>
        public void Sign(SignaturePolicy selektovanaPolisa, SignaturePolicy.structCommitment selektovaniKomitment, PocetniParametri.SertifikatSaStatusom selektovaniSertifikat, bool includeTimestamp, string TSA)
        {
            string ListOfServerURL;
            opResponse = new SigningResponse();
            ListOfServerURL = "";
            // The hash follows the certificate's own signature algorithm name, upper-cased:
            // "sha256RSA" becomes "SHA256RSA" and selects SHA256. A name not listed, such as an
            // ECDSA one, leaves HashAlgoritam as set by SetHashingAlgorithm or an earlier call.
            switch (selektovaniSertifikat.cert.SignatureAlgorithm.FriendlyName.ToUpper())
            {
                case "SHA1RSA":
                    param.HashAlgoritam = EnumAlgoritam.SHA1;
                    break;
                case "SHA224RSA":
                    param.HashAlgoritam = EnumAlgoritam.SHA224;
                    break;
                case "SHA256RSA":
                     param.HashAlgoritam = EnumAlgoritam.SHA256;
                    break;
                case "SHA384RSA":
                    param.HashAlgoritam = EnumAlgoritam.SHA384;
                    break;
                case "SHA512RSA":
                    param.HashAlgoritam = EnumAlgoritam.SHA512;
                    break;
                case "SHA3256RSA":
                     param.HashAlgoritam = EnumAlgoritam.SHA3256;
                    break;
                case "SHA3384RSA":
                    param.HashAlgoritam = EnumAlgoritam.SHA3384;
                    break;
                case "SHA3512RSA":
                    param.HashAlgoritam = EnumAlgoritam.SHA3512;
                    break;
            }

            // When no files are queued, f keeps its earlier value, and that object is what gets
            // signed.
            if (param.FajloviZaPotpisivanje.Count != 0)
            {
                foreach (AllCollections stavka in param.FajloviZaPotpisivanje)
                {
                    // The cast assumes every queued item is a FajlZaPotpisVerifikaciju; each pass
                    // overwrites f, so only the last one remains.
                    f = (FajlZaPotpisVerifikaciju)stavka.Item;
                    if (!f.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(true, param.HashAlgoritam))
                        return;
                }
            }
            // Runs only after every file check has passed, on the last file, and its text goes
            // into the response log.
            opResponse.AdditionalInfo += f.AzurirajOznakuNovogPotpisa();
            Potpisivanje potpisnik = new Potpisivanje(f, param);
            potpisnik.Potpisi(selektovanaPolisa, selektovaniKomitment, selektovaniSertifikat, includeTimestamp, ListOfServerURL, TSA);
        }

        /// <summary>
        /// Chooses PAdES when the file name ends in ".pdf" (case-insensitive) and XAdES otherwise.
        /// The response starts as a failure and is switched to success only on a confirmed result.
        /// </summary>
        public SigningResponse Sign(SigningRequest request)
        {
            // Every field is preset to failure, so any early return below hands back a failed
            // response without setting anything more.
            opResponse = new SigningResponse();
            opResponse.AdditionalInfo = "Start. Usli smo u Sign metodu. ";
            opResponse.SigningStatus = "Not Successful";
            opResponse.ErrorCode = "";
            opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
            opResponse.IsSigningSuccessful = false;
            opResponse.ErrorDescription = "";

            try
            {
                // Only the lower-cased extension decides the branch. A null SigningFile throws
                // here, and the outer catch turns that into a failed response.
                if (request.SigningFile.ToLower().EndsWith(".pdf") == true)
                {
                    opResponse.AdditionalInfo += " *** Kreiramo PADES potpis";
                    opResponse.AdditionalInfo += " *** Selektovani sertifikat: " + request.SelectedCertificate.cert.FriendlyName;

                    // The PDF path does not use param, f or the hash switch; everything it needs
                    // comes straight from the request.
                    PdfDevExpressSigning pades = new PdfDevExpressSigning();

                    if (request.IncludeTimestamp == true)
                    {
                        opResponse.AdditionalInfo += " *** Potrebno je ukljuciti timestamp. ";
                        // A visual signature also takes the image, page and coordinates from the
                        // request. Every PDF variant passes the fixed "RS" argument and the
                        // certificate's FriendlyName as the signer name.
                        if (request.IsPdfSignatureVisual == true)
                        {
                            //signPdfWithTimestampContainsField(cert, locationCity, signerName, reason, srcPdf, destPdf, signatureFieldImage, page, xcoordinate, ycoordinate)
                            if (pades.signPdfWithTimestampContainsField(request.SelectedCertificate.cert, "RS", request.SelectedCertificate.cert.FriendlyName, request.Reason, request.SigningFile, request.SignatureFile , request.TimeStampServers, request.SignatureFieldImage, request.Page, request.XCoordinate, request.YCoordinate) == true)
                            {
                                opResponse.SigningStatus = "Successful";
                                opResponse.IsSigningSuccessful = true;
                                // PDF success uses ExitCodeBezKomitmenta, the same exit code as a
                                // successful XML signature.
                                opResponse.ExitCode = PocetniParametri.ExitCodeBezKomitmenta;

                            }
                        }
                        else
                        {
                            if (pades.signPdfWithTimestamp(request.SelectedCertificate.cert, "RS", request.SelectedCertificate.cert.FriendlyName, request.Reason, request.SigningFile, request.SignatureFile, request.TimeStampServers) == true)
                            {
                                opResponse.SigningStatus = "Successful";
                                opResponse.IsSigningSuccessful = true;
                                opResponse.ExitCode = PocetniParametri.ExitCodeBezKomitmenta;
                            }
                        }
                    }
                    else
                    {
                        opResponse.AdditionalInfo += " *** Nije potrebno ukljuciti timestamp. ";

                        if (request.IsPdfSignatureVisual == true)
                        {
                            //signPdfContainsField(cert, locationCity, signerName, reason, srcPdf, destPdf, selectedSignatureImage, page, xcoordinate, ycoordinate)
                            if (pades.signPdfContainsField(request.SelectedCertificate.cert, "RS", request.SelectedCertificate.cert.FriendlyName, request.Reason, request.SigningFile, request.SignatureFile, request.SignatureFieldImage, request.Page, request.XCoordinate, request.YCoordinate) == true)
                            {
                                opResponse.SigningStatus = "Successful";
                                opResponse.IsSigningSuccessful = true;
                                opResponse.ExitCode = PocetniParametri.ExitCodeBezKomitmenta;
                            }
                        }
                        else
                        {
                            if (pades.signPdf(request.SelectedCertificate.cert, "RS", request.SelectedCertificate.cert.FriendlyName, request.Reason, request.SigningFile, request.SignatureFile) == true)
                            {
                                opResponse.SigningStatus = "Successful";
                                opResponse.IsSigningSuccessful = true;
                                opResponse.ExitCode = PocetniParametri.ExitCodeBezKomitmenta;
                            }
                        }

                    }
                    // A false result from the PDF signer leaves the preset failure values
                    // unchanged, with no error description.
                    return opResponse;
                }
                else
                {
                    opResponse.AdditionalInfo += " *** Kreiramo XADES potpis";
                    opResponse.AdditionalInfo += " *** Selektovani sertifikat: " + request.SelectedCertificate.cert.FriendlyName;

                    // If parameter loading fails, the preset failed response is returned with an
                    // empty error description.
                    if (!param.SetParameters(request.Language, request.SigningFile, request.SignatureFile, request.FirstSignature,
                   request.Operation, request.Commitments, request.Policies, request.Templates))
                        return opResponse;

                    switch (request.SelectedCertificate.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }

                    // Every queued file is checked, but only the last one is left in f and handed
                    // to Potpisivanje.
                    if (param.FajloviZaPotpisivanje.Count != 0)
                    {
                        foreach (AllCollections stavka in param.FajloviZaPotpisivanje)
                        {
                            f = (FajlZaPotpisVerifikaciju)stavka.Item;
                            opResponse.AdditionalInfo += " *** Radimo proveru fajla koji zelimo da potpisemo ";
                            if (!f.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(true, param.HashAlgoritam))
                                return opResponse;
                            // Earlier signatures are read and their overall status worked out
                            // before Potpisi checks them.
                            if (!f.PrviPotpis)
                            {
                                opResponse.AdditionalInfo += f.IzvuciPrethodnePotpise(false, DateTime.Now);
                                f.UtvrdjivanjeKonacnogStatusaPrethodnihPotpisa();
                            }
                            // Called for first and later signatures alike, after any earlier
                            // signatures have been read.
                            opResponse.AdditionalInfo += f.AzurirajOznakuNovogPotpisa();
                        }
                    }
                    opResponse.AdditionalInfo += " *** Uspesno smo izvrsili proveru fajla za potpisivanje ";
                    Potpisivanje potpisnik = new Potpisivanje(f, param);
                    SigningResponse odgovorPotpisa;
                    try
                    {
                        // Potpisi receives both TimeServers and TimeStampServers from the request.
                        // Its exceptions become a failed response here rather than in the outer
                        // catch.
                        odgovorPotpisa = potpisnik.Potpisi(request.SelectedPolicy, request.SelectedCommitment, request.SelectedCertificate, request.IncludeTimestamp, request.TimeServers,  request.TimeStampServers);
                    }
                    catch (Exception e)
                    {
                        // The status text here is "Not successful" with a lower-case s, unlike the
                        // preset "Not Successful", so a case-sensitive comparison sees two
                        // different values.
                        opResponse.SigningStatus = "Not successful";
                        opResponse.IsSigningSuccessful = false;
                        opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                        opResponse.ErrorDescription += e.Message;
                        return opResponse;
                    }

                    if (odgovorPotpisa.IsSigningSuccessful == true)
                    {
                        opResponse.SigningStatus = "Successful";
                        opResponse.IsSigningSuccessful = true;
                        opResponse.ExitCode = PocetniParametri.ExitCodeBezKomitmenta;
                    }
                    else
                    {
                        opResponse.SigningStatus = "Not successful";
                        opResponse.IsSigningSuccessful = odgovorPotpisa.IsSigningSuccessful;
                        opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                        // Errors are appended, so anything already in ErrorDescription is kept.
                        opResponse.ErrorDescription += odgovorPotpisa.ErrorDescription;

                    }
                    return opResponse;
                }
            }
            catch (Exception e)
            {
                // Catches failures outside the Potpisi call, such as a null request or
                // certificate; SigningStatus is not changed here.
                opResponse.IsSigningSuccessful = false;
                opResponse.ErrorDescription += e.Message;
                opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                return opResponse;
            }
        }

        /// <summary>
        /// Removes the last XML signature from the file named in the request. Its response reports
        /// success only when the removal says so.
        /// </summary>
        public SigningResponse Delete(SigningRequest request)
        {
            SigningResponse odgovorBrisanja = new SigningResponse();
            // Presets every field to failure, as Sign does, so early returns report a failed
            // deletion.
            opResponse = new SigningResponse();
            opResponse.AdditionalInfo = "Start. Usli smo u Delete metodu. ";
            opResponse.DeletingStatus = "Not Successful";
            opResponse.ErrorCode = "";
            opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
            opResponse.IsDeletingSuccessful = false;
            opResponse.ErrorDescription = "";
            try
            {
              
                    opResponse.AdditionalInfo += " *** Brisemo potpis";
                    // If parameter loading fails, the preset failure is returned with an empty
                    // error description.
                    if (!param.SetParameters(request.Language, request.SigningFile, request.SignatureFile, request.FirstSignature,
                    request.Operation, request.Commitments, request.Policies, request.Templates))
                        return opResponse;

                    // No check is run on the file before removal; the last queued item simply
                    // becomes f.
                    if (param.FajloviZaPotpisivanje.Count != 0)
                    {
                        foreach (AllCollections stavka in param.FajloviZaPotpisivanje)
                        {
                            f = (FajlZaPotpisVerifikaciju)stavka.Item;
                        }
                    }

                try
                {
                    // If `f` is null, `odgovorBrisanja` stays a new response with its default values,
                    // and the request ends as not successful.
                    if (f != null)
                    {
                        odgovorBrisanja = XMLOperations.UkloniPoslednjiPotpis(f);
                    }
                    if (odgovorBrisanja.IsDeletingSuccessful == true)
                    {
                        opResponse.DeletingStatus = "Successful";
                        opResponse.IsDeletingSuccessful = true;
                        // On success the exit code comes from the removal's own response instead
                        // of a fixed constant.
                        opResponse.ExitCode = odgovorBrisanja.ExitCode;
                    }
                    else
                    {
                        // ExitCode keeps the preset ExitCodeGreska in this case, and the removal's
                        // error text is appended.
                        opResponse.ErrorDescription += odgovorBrisanja.ErrorDescription;
                    }

                }
                catch (Exception err)
                {
                    opResponse.DeletingStatus = "Not successful";
                    opResponse.IsDeletingSuccessful = false;
                    opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                    // Here the message replaces ErrorDescription, whereas the failure branch above
                    // appends to it.
                    opResponse.ErrorDescription = err.Message;
                    return opResponse;
                }
                return opResponse;
            }
            catch (Exception e)
            {
                opResponse.IsDeletingSuccessful = false;
                opResponse.ErrorDescription = e.Message;
                opResponse.ExitCode = PocetniParametri.ExitCodeGreska;
                return opResponse;
            }


        }

        public void PdfSign()
        {
        }

        /// <summary>
        /// Sets the hash used for XML signing. The Sign and web start methods overwrite it whenever
        /// the certificate's signature algorithm name matches one of their cases, so this value
        /// governs only certificates whose name matches none of them.
        /// </summary>
        public void SetHashingAlgorithm(EnumAlgoritam hashAlgoritam)
        {
            param.HashAlgoritam = hashAlgoritam;
        }

        /// <summary>
        /// First step of web XAdES signing for files. It prepares the signature and returns the
        /// bytes to sign, the in-progress XML document and the signature file path, which a later
        /// WebSignEnd call takes as input. Names ending in ".pdf" are not handled and get back
        /// SuccessfulXadesStart false with no error description.
        /// </summary>
        public WebApiXadesStartResponse WebSignStart(SigningRequest request)
        {
            webApiXadesStartResponse = new WebApiXadesStartResponse();
            webApiXadesStartResponse.SuccessfulXadesStart = false;
            webApiXadesStartResponse.AdditionalInfo = "Start. Usli smo u WebSignStart metodu. Usli smo u Sign metodu za web potpisivanje";
            try
            {
                //pades za web ne moze

                if (request.SigningFile.ToLower().EndsWith(".pdf") == false)
                {

                    webApiXadesStartResponse.AdditionalInfo += " *** Kreiramo XADES potpis iniciran iz Web Client-a.";
                    webApiXadesStartResponse.AdditionalInfo += " *** Selektovani sertifikat: " + request.SelectedCertificate.cert.FriendlyName;
                    // If parameter loading fails, the start is returned as failed with no error
                    // text.
                    if (!param.SetParameters(request.Language, request.SigningFile, request.SignatureFile, request.FirstSignature,
                    request.Operation, request.Commitments, request.Policies, request.Templates))
                        return webApiXadesStartResponse;
                    webApiXadesStartResponse.AdditionalInfo += " *** Postavili smo parametre. Pokusavamo da procitamo signingCertificate.SignatureAlgorithm.FriendlyName.";
                    webApiXadesStartResponse.AdditionalInfo += " *** signingCertificate.SignatureAlgorithm.FriendlyName: " + request.SelectedCertificate.cert.SignatureAlgorithm.FriendlyName.ToUpper();

                    switch (request.SelectedCertificate.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                    {
                        case "SHA1RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA1;
                            break;
                        case "SHA224RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA224;
                            break;
                        case "SHA256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA256;
                            break;
                        case "SHA384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA384;
                            break;
                        case "SHA512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA512;
                            break;
                        case "SHA3256RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3256;
                            break;
                        case "SHA3384RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3384;
                            break;
                        case "SHA3512RSA":
                            param.HashAlgoritam = EnumAlgoritam.SHA3512;
                            break;
                    }

                    webApiXadesStartResponse.AdditionalInfo += " *** SigningParameters.HashAlgoritam: " + param.HashAlgoritam.ToString();

                    if (param.FajloviZaPotpisivanje.Count != 0)
                    {
                        foreach (AllCollections stavka in param.FajloviZaPotpisivanje)
                        {
                            f = (FajlZaPotpisVerifikaciju)stavka.Item;
                            webApiXadesStartResponse.AdditionalInfo += " *** Radimo proveru fajla koji zelimo da potpisemo ";
                            // A failed check ends the start as failed, as in Sign.
                            if (!f.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(true, param.HashAlgoritam))
                            {
                                webApiXadesStartResponse.SuccessfulXadesStart = false;
                                webApiXadesStartResponse.ErrorDescription = "Greska pri pozivu metode UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju.";
                                return webApiXadesStartResponse;
                            }
                            if (!f.PrviPotpis)
                            {
                                webApiXadesStartResponse.AdditionalInfo += f.IzvuciPrethodnePotpise(false, DateTime.Now);
                                f.UtvrdjivanjeKonacnogStatusaPrethodnihPotpisa();
                            }
                            webApiXadesStartResponse.AdditionalInfo += f.AzurirajOznakuNovogPotpisa();
                        }
                    }
                    webApiXadesStartResponse.AdditionalInfo += " *** Uspesno smo izvrsili proveru fajla za potpisivanje. ";
                    Potpisivanje potpisnik = new Potpisivanje(f, param);
                    try
                    {
                        // Every start field, including the success flag and error text, is copied
                        // from the PotpisiWeb result, so an unsuccessful start without an
                        // exception is reported through these values.
                        PotpisiWebStartResponse odgovorStarta = potpisnik.PotpisiWeb(request.SelectedPolicy, request.SelectedCommitment, request.SelectedCertificate, request.IncludeTimestamp, request.TimeServers, request.TimeStampServers);
                        webApiXadesStartResponse.BytesToBeSigned = odgovorStarta.BytesToBeSigned;
                        webApiXadesStartResponse.XmlFileWithSignatureInProgress = odgovorStarta.XMLinProgress;
                        webApiXadesStartResponse.XMLPotpisFajlPath = odgovorStarta.XMLPotpisFajlPath;
                        webApiXadesStartResponse.ErrorDescription = odgovorStarta.ErrorDescription;
                        webApiXadesStartResponse.SuccessfulXadesStart = odgovorStarta.Success;
                    }
                    catch (Exception e)
                    {
                        webApiXadesStartResponse.SuccessfulXadesStart = false;
                        webApiXadesStartResponse.ErrorDescription = e.Message;
                        return webApiXadesStartResponse;
                    }
                    return webApiXadesStartResponse;
                }
                // Reached only for names ending in ".pdf".
                return webApiXadesStartResponse;
            }
            catch (Exception e)
            {
                webApiXadesStartResponse.SuccessfulXadesStart = false;
                webApiXadesStartResponse.ErrorDescription = e.Message;
                return webApiXadesStartResponse;
            }
        }

        /// <summary>
        /// Same first step as WebSignStart, but for XML passed as a string in request.XmlContent,
        /// which must be non-empty. It loads parameters with SetParametersXml and checks the
        /// string. Unlike WebSignStart, it does not read earlier signatures or update the
        /// new-signature mark. The in-progress document it returns is meant for WebSignEndXml.
        /// </summary>
        public WebApiXadesStartResponse WebSignStartXml(SigningRequest request)
        {
            webApiXadesStartResponse = new WebApiXadesStartResponse();
            webApiXadesStartResponse.SuccessfulXadesStart = false;
            webApiXadesStartResponse.AdditionalInfo = "Start. Usli smo u WebSignStart metodu. Usli smo u Sign metodu za web potpisivanje";
            try
            {
                if (string.IsNullOrEmpty(request.XmlContent) == true)
                {
                    webApiXadesStartResponse.SuccessfulXadesStart = false;
                    webApiXadesStartResponse.ErrorDescription = "XmlContent je obavezan.";
                    return webApiXadesStartResponse;
                }

                webApiXadesStartResponse.AdditionalInfo += " *** Kreiramo XADES potpis iniciran iz Web Client-a.";
                webApiXadesStartResponse.AdditionalInfo += " *** Selektovani sertifikat: " + request.SelectedCertificate.cert.FriendlyName;
                if (!param.SetParametersXml(request.Language, request.XmlContent, request.FirstSignature,
                request.Operation, request.Commitments, request.Policies, request.Templates))
                    return webApiXadesStartResponse;
                webApiXadesStartResponse.AdditionalInfo += " *** Postavili smo parametre. Pokusavamo da procitamo signingCertificate.SignatureAlgorithm.FriendlyName.";
                webApiXadesStartResponse.AdditionalInfo += " *** signingCertificate.SignatureAlgorithm.FriendlyName: " + request.SelectedCertificate.cert.SignatureAlgorithm.FriendlyName.ToUpper();

                switch (request.SelectedCertificate.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                {
                    case "SHA1RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA1;
                        break;
                    case "SHA224RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA224;
                        break;
                    case "SHA256RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA256;
                        break;
                    case "SHA384RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA384;
                        break;
                    case "SHA512RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA512;
                        break;
                    case "SHA3256RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA3256;
                        break;
                    case "SHA3384RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA3384;
                        break;
                    case "SHA3512RSA":
                        param.HashAlgoritam = EnumAlgoritam.SHA3512;
                        break;
                }

                webApiXadesStartResponse.AdditionalInfo += " *** SigningParameters.HashAlgoritam: " + param.HashAlgoritam.ToString();

                if (param.FajloviZaPotpisivanje.Count != 0)
                {
                    foreach (AllCollections stavka in param.FajloviZaPotpisivanje)
                    {
                        f = (FajlZaPotpisVerifikaciju)stavka.Item;
                        webApiXadesStartResponse.AdditionalInfo += " *** Radimo proveru XmlContent koji zelimo da potpisemo ";
                        if (!f.UtvrdjivanjeStatusaXmlStringaZaPotpisVerifikaciju(true, param.HashAlgoritam))
                        {
                            webApiXadesStartResponse.SuccessfulXadesStart = false;
                            webApiXadesStartResponse.ErrorDescription = "Greska pri pozivu metode UtvrdjivanjeStatusaXmlStringaZaPotpisVerifikaciju.";
                            return webApiXadesStartResponse;
                        }
                    }
                }
                webApiXadesStartResponse.AdditionalInfo += " *** Uspesno smo izvrsili proveru XmlContent za potpisivanje. ";
                // As in the file-based start, only the last queued item remains in f and is passed
                // on.
                Potpisivanje potpisnik = new Potpisivanje(f, param);
                try
                {
                    PotpisiWebStartResponse odgovorStarta = potpisnik.PotpisiWebXml(request.SelectedPolicy, request.SelectedCommitment, request.SelectedCertificate, request.IncludeTimestamp, request.TimeServers, request.TimeStampServers);
                    webApiXadesStartResponse.BytesToBeSigned = odgovorStarta.BytesToBeSigned;
                    webApiXadesStartResponse.XmlFileWithSignatureInProgress = odgovorStarta.XMLinProgress;
                    // XMLPotpisFajlPath is not set here; an XML string has no signature file.
                    webApiXadesStartResponse.ErrorDescription = odgovorStarta.ErrorDescription;
                    webApiXadesStartResponse.SuccessfulXadesStart = odgovorStarta.Success;
                }
                catch (Exception e)
                {
                    webApiXadesStartResponse.SuccessfulXadesStart = false;
                    webApiXadesStartResponse.ErrorDescription = e.Message;
                    return webApiXadesStartResponse;
                }
                return webApiXadesStartResponse;
            }
            catch (Exception e)
            {
                webApiXadesStartResponse.SuccessfulXadesStart = false;
                webApiXadesStartResponse.ErrorDescription = e.Message;
                return webApiXadesStartResponse;
            }
        }

        /// <summary>
        /// Second step of web signing for files: a new XAdES_EPES finishes the in-progress document
        /// from WebSignStart using the signature value. No state of this instance is used, and
        /// exceptions are not caught here.
        /// </summary>
        public PotpisiWebEndResponse WebSignEnd(string BrPotpisa, XmlDocument SignaturesDocumentInProgress, byte[] signatureValue, bool includeTimestamp, string TSA, string XMLSignatureFilePath)
        {
            XAdES_EPES potpisivanje = new XAdES_EPES();
            return potpisivanje.PotpisiWebEnd(BrPotpisa, SignaturesDocumentInProgress, signatureValue, includeTimestamp, TSA, XMLSignatureFilePath);
        }

        /// <summary>
        /// Second step for the XML-string flow. It takes no signature file path, matching
        /// WebSignStartXml, which returns none.
        /// </summary>
        public PotpisiWebEndResponse WebSignEndXml(string BrPotpisa, XmlDocument SignaturesDocumentInProgress, byte[] signatureValue, bool includeTimestamp, string TSA)
        {
            XAdES_EPES potpisivanje = new XAdES_EPES();
            return potpisivanje.PotpisiWebEndXml(BrPotpisa, SignaturesDocumentInProgress, signatureValue, includeTimestamp, TSA);
        }

        /// <summary>
        /// Removes a PDF signature that has no field. A new response reports the removal; a failed
        /// removal throws.
        /// </summary>
        public SigningResponse DeleteSignature(string signedFilePath)
        {
            PdfDevExpressSigning PDFSigning = new PdfDevExpressSigning();
            opResponse = new SigningResponse();
            // ExitCode, ErrorDescription and AdditionalInfo are left at SigningResponse defaults,
            // unlike Delete, which presets them.
            opResponse.IsDeletingSuccessful = PDFSigning.deleteSignatureWithoutField(signedFilePath);
            opResponse.DeletingStatus = opResponse.IsDeletingSuccessful ? "Successful" : "Not Successful";
            return opResponse;
        }

        /// <summary>
        /// Same as DeleteSignature but for a signature with a field.
        /// </summary>
        public SigningResponse DeleteSignatureWithField(string signedFilePath)
        {
            PdfDevExpressSigning PDFSigning = new PdfDevExpressSigning();
            opResponse = new SigningResponse();
            // Handled the same way as DeleteSignature; only the PDF removal call differs.
            opResponse.IsDeletingSuccessful = PDFSigning.deleteSignatureWithField(signedFilePath);
            opResponse.DeletingStatus = opResponse.IsDeletingSuccessful ? "Successful" : "Not Successful";
            return opResponse;
        }

    }
}
