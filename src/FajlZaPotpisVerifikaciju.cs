/*
 * Checks a content file and the XML file of detached signatures that goes with it, and reads and
 * judges the signatures already in that file. The hash checks run in two steps: a call with
 * IzracunajHash true records hashes in the fields, and a later call with false hashes again and
 * fails if either file changed in between. IzvuciPrethodnePotpise turns every XMLDSig Signature
 * element into an XAdES_EPES entry in SpisakPrethodnihPotpisa. It checks each entry's method, key
 * size, certificate and dates, then requires it to reference the content file and to countersign
 * every signature listed before it. UtvrdjivanjeKonacnogStatusaPrethodnihPotpisa and
 * AzurirajOznakuNovogPotpisa both read the list that IzvuciPrethodnePotpise fills, so they give
 * meaningful results only after it has run. The hash checks report through shared response logs
 * and a status field, while IzvuciPrethodnePotpise returns a trace string and passes exceptions
 * on.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public class FajlZaPotpisVerifikaciju
    {
        /// <summary>
        /// Used only as text in the message given to a signature that does not reference the
        /// content file.
        /// </summary>
        public string SadrzajFajl ;
        /// <summary>
        /// Path of the content file. It is hashed, its directory becomes
        /// PocetniParametri.LicniDirektorijum, and resolved signature references are compared with
        /// it, ignoring case.
        /// </summary>
        public string SadrzajFajlPath ;

        /// <summary>
        /// Hash recorded by a check with IzracunajHash true. Later checks with false compare a
        /// fresh hash against it; the file and XML-string variants share this field.
        /// </summary>
        public string SadrzajFajlHashValue ;

        /// <summary>
        /// When true, no signatures file has to exist yet. An existing one is not hashed, and it is
        /// deleted when the operation is Potpisivanje.
        /// </summary>
        public bool PrviPotpis ;

        public string XMLPotpisFajl ;
        /// <summary>
        /// The signatures XML file. IzvuciPrethodnePotpise loads it once for parsing and once more
        /// per accepted signature to resolve references.
        /// </summary>
        public string XMLPotpisFajlPath ;

        /// <summary>
        /// Set only when PrviPotpis is false. Otherwise it keeps its default null, which the later
        /// comparison treats as an empty string.
        /// </summary>
        public string XMLPotpisFajlHashValue ;
        /// <summary>
        /// In-memory XML checked by the string variant in place of a file on disk.
        /// </summary>
        public string XmlContent { get; set; }

        /// <summary>
        /// Each item's Item is an XAdES_EPES and its Key is its 1-based position in document order.
        /// The other methods cast Item to XAdES_EPES and rely on that order for "earlier".
        /// </summary>
        public List<AllCollections> SpisakPrethodnihPotpisa = new List<AllCollections>();

        /// <summary>
        /// Outcome of the last hash check; only BrojStatusa is written, either OK or Greska.
        /// </summary>
        public Statusi.StatusiFajlaZaPotpis Status ;

        /// <summary>
        /// Replaced by an entry of Statusi.collStatusiGrupePotpisa each time the group status is
        /// worked out.
        /// </summary>
        public StatusGrupePotpisa KonacanStatusPrethodnihPotpisa = new StatusGrupePotpisa();

        /// <summary>
        /// Decimal text, one above the highest trailing number found in the IDs of the listed
        /// signatures.
        /// </summary>
        public string OznakaNovogPotpisa ;

        /// <summary>
        /// Used by the one-argument hash check; the two-argument overload overwrites it.
        /// </summary>
        public EnumAlgoritam hashAlgoritam;

        public string SignatursEmpty = "<Signatures></Signatures>";


        /// <summary>
        /// Returns a trace of the steps reached, not a verdict; the verdicts are left on each
        /// listed signature. With OperacijaDelete true, signatures are only loaded, verified and
        /// listed. SadasnjeVremeLokalno is the "now" used for future-dated signatures and in
        /// messages.
        /// </summary>
        public string IzvuciPrethodnePotpise(bool OperacijaDelete, DateTime SadasnjeVremeLokalno)
        {

            // Each step appends to this text, and it is returned even when the file has no
            // signatures.
            string myRetVal = "*** Usli smo u metodu IzvuciPrethodnePotpise.";
            try
            {

                XmlDocument xmlFajlObj = new XmlDocument();

                // Whitespace is kept so the signed content stays byte-for-byte as it was when
                // signed; a reformatted tree could fail verification.
                xmlFajlObj.PreserveWhitespace = true;

                xmlFajlObj.Load(XMLPotpisFajlPath);
                XmlNodeList ListaPotpisa;
                // Matches Signature elements in the XMLDSig namespace at any depth, in document
                // order, so nested countersignatures are listed too.
                ListaPotpisa = xmlFajlObj.GetElementsByTagName("Signature", System.Security.Cryptography.Xml.SignedXml.XmlDsigNamespaceUrl);

                // With no signatures the method returns at once and leaves SpisakPrethodnihPotpisa
                // as it was.
                if (ListaPotpisa.Count > 0)
                {
                    // A fresh list, so calling the method again does not stack entries from the
                    // earlier call.
                    SpisakPrethodnihPotpisa = new List<AllCollections>();

                    int i = 0;
                    XAdES_EPES objXadesEPES = null;
                    // Everything before the last platform separator, e.g. "C:\docs\a.pdf" gives
                    // "C:\docs".
                    int pozicijaSeparatora = SadrzajFajlPath.LastIndexOf(Path.DirectorySeparatorChar);

                    PocetniParametri.LicniDirektorijum = SadrzajFajlPath.Substring(0, pozicijaSeparatora);

                    XAdES_EPES objXadesEPES_Drugi = null;

                    bool mojJeste = false;
                    int n = 0;
                    int k = 0;


                    // First pass: load and judge each signature on its own and against those
                    // before it, then list it.
                    foreach (XmlElement ProcitaniPotpis in ListaPotpisa)
                    {
                        objXadesEPES = new XAdES_EPES();
                        // Positions are 1-based, so the first signature is loaded and keyed as
                        // "1".
                        i = i + 1;

                        myRetVal = myRetVal + "*** Radimo LoadXML.";

                        // If loading fails, every check is skipped, but the signature still
                        // reaches DodajPotpis and is listed with whatever status loading left.
                        if (objXadesEPES.LoadXML(ProcitaniPotpis, i.ToString()))
                        {
                            // Registering these description types lets the RSA-SHA512 and
                            // RSA-SHA256 method URIs be mapped to an algorithm when the signature
                            // is verified.
                            System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(RsaPkCs1Sha512SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha512");
                            System.Security.Cryptography.CryptoConfig.AddAlgorithm(typeof(RsaPkCs1Sha256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");

                            myRetVal = myRetVal + "*** Radimo Verify. SignaturesDocument: " + xmlFajlObj.OuterXml;

                            // The whole loaded document is passed, not just the current Signature
                            // element.
                            objXadesEPES.Verify(xmlFajlObj);

                            if (!OperacijaDelete)
                            {
                                // The method must match the configured URL exactly. A mismatch
                                // marks the signature NotUnderstood and skips straight to listing
                                // it, so no certificate or date checks run.
                                if ((objXadesEPES.SignedXML.SignedInfo.SignatureMethod ?? "") != PocetniParametri.SignatureMethodURL)
                                {
                                    myRetVal = myRetVal + "*** SignatureMethod != PocetniParametri.SignatureMethodURL";
                                    objXadesEPES.PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[516] + ": " + objXadesEPES.SignedXML.SignedInfo.SignatureMethod);

                                    goto DodajPotpis;
                                }

                                // Keys below 1024 bits are rejected the same way; a 1024-bit key
                                // passes.
                                if (objXadesEPES.SignerCertSaStatusom.cert.PublicKey.Key.KeySize < 1024)
                                {
                                    objXadesEPES.PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[517] + ": " + objXadesEPES.SignedXML.SignedInfo.SignatureMethod);

                                    goto DodajPotpis;
                                }

                                myRetVal = myRetVal + "*** Provera statusa sertifikata.";
                                // When this becomes false, the ordering check and the future-date
                                // check below are skipped.
                                bool nastaviProveru = true;
                                if (objXadesEPES != null)
                                {
                                    if (objXadesEPES.SignerCertSaStatusom.cert != null)
                                    {
                                        var lokVreDatumaPotp = default(DateTime);
                                        bool subjPostoji = false;

                                        var lokVreDatumaPotpCrl = default(DateTime);
                                        bool tspPostoji = false;

                                        // With both flags set here, the certificate status check
                                        // and the revocation comparison both use the signature's
                                        // own local signing time.
                                        tspPostoji = true;
                                        subjPostoji = true;
                                        lokVreDatumaPotpCrl = objXadesEPES.DatumPotpisaLokal;
                                        if (subjPostoji)
                                            lokVreDatumaPotp = lokVreDatumaPotpCrl;
                                        else if (objXadesEPES.DatumPotpisaLokal.CompareTo(SadasnjeVremeLokalno) < 0)
                                            lokVreDatumaPotp = SadasnjeVremeLokalno;
                                        else
                                            lokVreDatumaPotp = objXadesEPES.DatumPotpisaLokal;
                                        if (!tspPostoji)
                                            lokVreDatumaPotpCrl = objXadesEPES.DatumPotpisaLokal;

                                        bool revoked = false;
                                        DateTime vremeRevokacije = new DateTime();
                                        string subjString = "";
                                        string subjSubString = "";
                                        string issuerName = "";

                                        myRetVal = myRetVal + "*** Zovemo UtvrdiStatusSertifikataIzPotpisa.";
                                        // Trust trees come from the signature's commitment rules.
                                        // The revocation flag, revocation time and issuer name
                                        // come back through the ref arguments and are used below.
                                        if (!Sertifikati.UtvrdiStatusSertifikataIzPotpisa(ref objXadesEPES.SignerCertSaStatusom, objXadesEPES.Commitment.Pravila.SigningCertTrustCondition.SignerTrustTrees, lokVreDatumaPotp, subjPostoji, ref revoked, ref vremeRevokacije, ref issuerName))
                                        {
                                            nastaviProveru = false;
                                        }
                                        else
                                        {
                                            // Sets the shared PocetniParametri.HashAlgoritam from
                                            // the certificate's own signature algorithm, e.g.
                                            // "sha256RSA" becomes "SHA256RSA" and maps to SHA256.
                                            // A name not listed leaves the value set earlier,
                                            // possibly by a previous signature in the same file.
                                            switch (objXadesEPES.SignerCertSaStatusom.cert.SignatureAlgorithm.FriendlyName.ToUpper())
                                            {
                                                case "SHA1RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA1;
                                                        break;
                                                    }

                                                case "SHA224RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA224;
                                                        break;
                                                    }

                                                case "SHA256RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA256;
                                                        break;
                                                    }

                                                case "SHA384RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA384;
                                                        break;
                                                    }

                                                case "SHA512RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA512;
                                                        break;
                                                    }

                                                case "SHA3256RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3256;
                                                        break;
                                                    }

                                                case "SHA3384RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3384;
                                                        break;
                                                    }

                                                case "SHA3512RSA":
                                                    {
                                                        PocetniParametri.HashAlgoritam = EnumAlgoritam.SHA3512;
                                                        break;
                                                    }
                                            }

                                            // A revoked certificate counts only if it was revoked
                                            // before the signing time. Revoked an hour before
                                            // signing gives Revocked; revoked an hour after
                                            // signing resets the certificate status to OK.
                                            if (revoked)
                                            {
                                                myRetVal = myRetVal + "*** Sertifikat je Revoked.";
                                                if (vremeRevokacije.CompareTo(lokVreDatumaPotpCrl) < 0)
                                                {
                                                    Sertifikati.SubjectNameFromCert(objXadesEPES.SignerCertSaStatusom.cert, ref subjString, ref subjSubString);

                                                    // The message lists the current time, subject,
                                                    // serial number, revocation time and issuer, one per
                                                    // line.
                                                    Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.Revocked, PocetniParametri.TXTPoruke[719] + ": " + SadasnjeVremeLokalno.ToString() + Constants.vbCrLf + PocetniParametri.TXTPoruke[722] + ": " + subjString + Constants.vbCrLf + PocetniParametri.TXTPoruke[723] + ": " + objXadesEPES.SignerCertSaStatusom.cert.SerialNumber + Constants.vbCrLf + PocetniParametri.TXTPoruke[729] + ": " + vremeRevokacije.ToString() + Constants.vbCrLf + PocetniParametri.TXTPoruke[730] + ": " + issuerName, ref objXadesEPES.SignerCertSaStatusom);
                                                }
                                                else
                                                {
                                                    Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.OK, "", ref objXadesEPES.SignerCertSaStatusom);
                                                }
                                            }

                                            if (objXadesEPES.SignerCertSaStatusom.StatusSertifikata.BrojStatusa == Statusi.enumStatusSertifikata.OK)
                                            {
                                                if ((tspPostoji == false))
                                                {
                                                    Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.NotValid, Constants.vbCrLf + PocetniParametri.TXTPoruke[780] + Constants.vbCrLf + Constants.vbCrLf + PocetniParametri.TXTPoruke[704] + Constants.vbCrLf + PocetniParametri.TXTPoruke[709] + ": " + SadasnjeVremeLokalno.ToString() + Constants.vbCrLf + PocetniParametri.TXTPoruke[710] + ": ?" + Constants.vbCrLf + PocetniParametri.TXTPoruke[711], ref objXadesEPES.SignerCertSaStatusom);
                                                }
                                                else if (subjPostoji == false)
                                                {
                                                    Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.GracePeriodNotPassed, Constants.vbCrLf + PocetniParametri.TXTPoruke[704] + Constants.vbCrLf + PocetniParametri.TXTPoruke[784] + ": " + objXadesEPES.DatumPotpisaLokal.ToString() + Constants.vbCrLf + PocetniParametri.TXTPoruke[709] + ": " + SadasnjeVremeLokalno.ToString() + Constants.vbCrLf + PocetniParametri.TXTPoruke[710] + ": " + Conversions.ToString(lokVreDatumaPotpCrl) + Constants.vbCrLf + PocetniParametri.TXTPoruke[711], ref objXadesEPES.SignerCertSaStatusom);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A signature without a signer certificate gets
                                        // certificate status Unknown, and the checks below still
                                        // run.
                                        Sertifikati.PostaviStatusSertifikata(Statusi.enumStatusSertifikata.Unknown, "", ref objXadesEPES.SignerCertSaStatusom);
                                    }
                                }

                                // Signatures must not go back in time. If this one is dated before
                                // any signature already listed, it is NotUnderstood. Equal times
                                // pass because the test is strictly "less than".
                                if (nastaviProveru && (objXadesEPES.StatusPotpisa.BrojStatusa == Statusi.enumStatusPotpisa.OK) & SpisakPrethodnihPotpisa.Count > 0)
                                {
                                    foreach (var stavka in SpisakPrethodnihPotpisa)
                                    {
                                        XAdES_EPES objXadesPrethodni = (XAdES_EPES)stavka.Item;

                                        if (objXadesEPES.DatumPotpisaLokal.CompareTo(objXadesPrethodni.DatumPotpisaLokal) < 0)
                                        {
                                            objXadesEPES.PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[714]);
                                            nastaviProveru = false;
                                            break;
                                        }
                                    }
                                }

                                // A signature dated after SadasnjeVremeLokalno is rejected as
                                // future-dated; one dated exactly at that moment passes.
                                if (nastaviProveru && (objXadesEPES.StatusPotpisa.BrojStatusa == Statusi.enumStatusPotpisa.OK) & (objXadesEPES.DatumPotpisaLokal.CompareTo(SadasnjeVremeLokalno) > 0))
                                {
                                    objXadesEPES.PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[715] + Constants.vbCrLf + PocetniParametri.TXTPoruke[716] + ": " + SadasnjeVremeLokalno.ToString());
                                }
                            }
                        }

                        // A signature that fails the method or key size check is still given its
                        // status and listed, and the later signatures are read too.
                    DodajPotpis:
                        myRetVal = myRetVal + "*** Zovemo OdrediKonacanStatusPotpisa.";

                        // The final status is worked out for every signature, including those that
                        // failed to load, were skipped in delete mode or jumped here early.
                        objXadesEPES.OdrediKonacanStatusPotpisa();
                        myRetVal = myRetVal + "*** Dodajemo potpis u SpisakPrethodnihPotpisa.";

                        var InsertValue = new AllCollections();
                        InsertValue.Item = objXadesEPES;
                        InsertValue.Key = i.ToString();
                        // The key is the position, so list order matches document order, which the
                        // second pass uses to find earlier signatures.
                        SpisakPrethodnihPotpisa.Add(InsertValue);
                    }


                    // Second pass: it runs only once all signatures are listed, because each one
                    // is checked against the SignatureValueID of the signatures before it.
                    int loopTo2 = SpisakPrethodnihPotpisa.Count;
                    n = 1;
                    for (; n <= loopTo2; n++)
                    {
                        objXadesEPES = (XAdES_EPES)(SpisakPrethodnihPotpisa.ElementAt(n - 1).Item);

                        // Only signatures still OK after the first pass are checked here; the
                        // others keep their status.
                        if (objXadesEPES.StatusPotpisa.BrojStatusa == Statusi.enumStatusPotpisa.OK)
                        {
                            objXadesEPES.PotpisujeDokument = false;

                            XmlDocument docSig = new XmlDocument();

                            // Reloaded only for its BaseURI, which relative reference URIs are
                            // resolved against.
                            docSig.Load(XMLPotpisFajlPath);

                            // E.g. a reference "a.pdf" in a signatures file at C:\docs\a.xml
                            // resolves to C:\docs\a.pdf.
                            Uri baseUri = new Uri(docSig.BaseURI);

                            XmlResolver resolver = new XmlUrlResolver();
                            foreach (System.Security.Cryptography.Xml.Reference referenca in objXadesEPES.SignedXML.SignedInfo.References)
                            {
                                // Both paths are upper-cased, so a reference matches the content
                                // file whatever its letter case.
                                if ((resolver.ResolveUri(baseUri, referenca.Uri).LocalPath.ToUpper() ?? "") == (SadrzajFajlPath.ToUpper() ?? ""))
                                {
                                    objXadesEPES.PotpisujeDokument = true;
                                    break;
                                }
                            }

                            if (objXadesEPES.PotpisujeDokument)
                            {
                                // The first signature has nothing before it to countersign.
                                if ((n) != 1)
                                {
                                    int loopTo3 = (n) - 1;
                                    k = 1;
                                    // Every earlier signature k must be referenced as "#" plus its
                                    // SignatureValueID. For example, the third signature needs
                                    // references to the values of the first and second, and
                                    // missing either marks it NotUnderstood.
                                    for (; k <= loopTo3; k++)
                                    {
                                        objXadesEPES_Drugi = (XAdES_EPES)(SpisakPrethodnihPotpisa.ElementAt(k - 1).Item);

                                        mojJeste = false;

                                        foreach (System.Security.Cryptography.Xml.Reference referenca in objXadesEPES.SignedXML.SignedInfo.References)
                                        {
                                            if ((referenca.Uri ?? "") == ("#" + objXadesEPES_Drugi.SignatureValueID ?? ""))
                                            {

                                                mojJeste = true;
                                                break;

                                            }

                                        }

                                        if (!mojJeste)
                                        {
                                            // The final status was already set in the first pass,
                                            // so it is worked out again after this change; this
                                            // repeats for each earlier signature that is not
                                            // referenced.
                                            objXadesEPES.PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[778]);
                                            objXadesEPES.OdrediKonacanStatusPotpisa();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A signature that references no reference resolving to the
                                // content file is NotUnderstood, and its final status is worked
                                // out again.
                                objXadesEPES.PostaviStatusPotpisa(Statusi.enumStatusPotpisa.NotUnderstood, PocetniParametri.TXTPoruke[633] + ": " + SadrzajFajl);
                                objXadesEPES.OdrediKonacanStatusPotpisa();
                            }
                        }

                    }
                }
                else
                {
                    return myRetVal;
                }
            }
            catch (Exception ex)
            {
                // Errors go to the caller, and the trace text built so far is lost.
                throw ex;

            }

            return myRetVal;
        }



        /// <summary>
        /// With IzracunajHash true it records the hashes of the content file and, if this is not
        /// the first signature, of the signatures file. With false it hashes both again and fails
        /// if either differs from the recorded value. It returns true and sets Status OK only when
        /// every step passes.
        /// </summary>
        public bool UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(bool IzracunajHash)
        {
            bool myRetVal = false;
            try
            {

                string docHashValue = "";
                string xdocHashValue = "";


                // Progress goes to both shared response logs, so either kind of caller sees it.
                SigningFunctions.opResponse.AdditionalInfo += " *** Pokusavamo racunanje hash vrednosti fajla. ";
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Pokusavamo racunanje hash vrednosti fajla. ";

                if ((IzracunajHash))
                {
                    // The recorded hash is cleared before the content file is hashed into it.
                    SadrzajFajlHashValue = "";

                    if ((Razno.HashStringFromFile(SadrzajFajlPath, ref SadrzajFajlHashValue, hashAlgoritam) == false))
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Izvrsili smo hash-iranje fajla koji potpisujemo. Hash: " + SadrzajFajlHashValue;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Izvrsili smo hash-iranje fajla koji potpisujemo. Hash: " + SadrzajFajlHashValue;

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }
                else
                {
                    // In check mode the fresh hash goes into a local variable, and the recorded
                    // value is left as it was for the comparison below.
                    if ((Razno.HashStringFromFile(SadrzajFajlPath, ref docHashValue, hashAlgoritam) == false))
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Racunamo hash radi poredjenja. Hash: " + SadrzajFajlHashValue;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Racunamo hash radi poredjenja. Hash: " + SadrzajFajlHashValue;

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }

                // The signatures file only needs hashing when earlier signatures are expected in
                // it.
                if ((File.Exists(XMLPotpisFajlPath)))
                {

                    SigningFunctions.opResponse.AdditionalInfo += " *** Postoji putanja do fajla sa potpisima. ";
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postoji putanja do fajla sa potpisima. ";

                    if (!PrviPotpis)
                    {
                        if ((IzracunajHash))
                        {
                            XMLPotpisFajlHashValue = "";

                            if ((Razno.HashStringFromFile(XMLPotpisFajlPath, ref this.XMLPotpisFajlHashValue, hashAlgoritam) == false))
                            {
                                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                                return myRetVal;
                            }
                        }
                        else
                        {
                            if ((Razno.HashStringFromFile(XMLPotpisFajlPath, ref xdocHashValue, hashAlgoritam) == false))
                            {
                                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                                return myRetVal;
                            }
                        }
                    }
                    else
                    {
                        // For a first signature during Potpisivanje, an existing signatures file
                        // is deleted; in any other operation it stays but is not hashed.
                        if ((PocetniParametri.Operacija == enumOperacija.Potpisivanje))
                        {
                            File.Delete(XMLPotpisFajlPath);
                        }
                    }
                }
                else
                {
                    // A missing signatures file is an error only when earlier signatures are
                    // expected.
                    if (!PrviPotpis)
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Ne postoji fajl sa potpisima, a mora postojati posto nije prvi potpis. ";
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Ne postoji fajl sa potpisima, a mora postojati posto nije prvi potpis. ";

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }

                if ((IzracunajHash) == false)
                {
                    // E.g. the first call records hash H1, the file is then edited, and the second
                    // call computes H2. H2 differs from H1, so the status becomes Greska and false
                    // is returned.
                    if ((docHashValue ?? "") != (SadrzajFajlHashValue ?? ""))
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Poredjenje hash vrednosti ukazuje da je fajl za potpisivanje izmenjen. ";
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Poredjenje hash vrednosti ukazuje da je fajl za potpisivanje izmenjen. ";

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                    // For a first signature both sides are empty: the local hash was never
                    // computed and the recorded field stays null. The check therefore passes, and
                    // it also passes when the file is missing.
                    if ((xdocHashValue ?? "") != (XMLPotpisFajlHashValue ?? ""))
                    {
                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }

                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.OK;
                myRetVal = true;
            }
            catch (Exception ex)
            {
                // Any exception, such as a locked or unreadable file, gives Greska and false, with
                // the message added to both logs.
                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                SigningFunctions.opResponse.AdditionalInfo += " *** Doslo je do greske pri proveri fajla za potpisivanje: " + ex.Message;
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Doslo je do greske pri proveri fajla za potpisivanje: " + ex.Message;
            }

            return myRetVal;

        }


        /// <summary>
        /// Reduces the listed signatures to one group status in priority order: any
        /// VerifikacijaNeuspesna first, then any NemamDovoljnoPodataka, then any
        /// NijeIstekaoGracePeriod. An empty list keeps the starting entry.
        /// </summary>
        public bool UtvrdjivanjeKonacnogStatusaPrethodnihPotpisa()
        {
            bool myRetVal = false;

            try
            {
                int i = 0;
                // Starting entry; the two later passes run only while the status still equals
                // UspesnaVerifikacijaSvihPotpisa.
                this.KonacanStatusPrethodnihPotpisa = Statusi.collStatusiGrupePotpisa[0];

                int loopTo = SpisakPrethodnihPotpisa.Count;
                i = 1;
                for (; i <= loopTo; i++)
                {
                    // A single failed signature decides the group status, and no other status is
                    // looked at.
                    if (((XAdES_EPES)SpisakPrethodnihPotpisa.ElementAt(i - 1).Item).KonacanStatusPotpisa.BrojStatusa == Statusi.enumKonacniStatusPotpisa.VerifikacijaNeuspesna)
                    {
                        this.KonacanStatusPrethodnihPotpisa = Statusi.collStatusiGrupePotpisa[2];
                        break;
                    }
                }

                if (this.KonacanStatusPrethodnihPotpisa.BrojStatusa == Statusi.enumStatusGrupePotpisa.UspesnaVerifikacijaSvihPotpisa)
                {
                    int loopTo1 = SpisakPrethodnihPotpisa.Count;
                    i = 1;
                    for (; i <= loopTo1; i++)
                    {
                        // Missing data is looked for only when the status still compares equal to
                        // full success.
                        if (((XAdES_EPES)SpisakPrethodnihPotpisa.ElementAt(i - 1).Item).KonacanStatusPotpisa.BrojStatusa == Statusi.enumKonacniStatusPotpisa.NemamDovoljnoPodataka)
                        {
                            this.KonacanStatusPrethodnihPotpisa = Statusi.collStatusiGrupePotpisa[1];
                            break;
                        }
                    }
                }

                if (this.KonacanStatusPrethodnihPotpisa.BrojStatusa == Statusi.enumStatusGrupePotpisa.UspesnaVerifikacijaSvihPotpisa)
                {
                    int loopTo2 = SpisakPrethodnihPotpisa.Count;
                    i = 1;
                    for (; i <= loopTo2; i++)
                    {
                        // Grace-period cases come last, so they count only if neither failure nor
                        // missing data was found.
                        if (((XAdES_EPES)SpisakPrethodnihPotpisa.ElementAt(i - 1).Item).KonacanStatusPotpisa.BrojStatusa == Statusi.enumKonacniStatusPotpisa.NijeIstekaoGracePeriod)
                        {
                            this.KonacanStatusPrethodnihPotpisa = Statusi.collStatusiGrupePotpisa[3];
                            break;
                        }
                    }
                }

                // True means the scan finished; an exception leaves the status as far as it got
                // and returns false.
                myRetVal = true;
            }
            catch (Exception)
            {
            }

            return myRetVal;
        }



        /// <summary>
        /// Numbers the next signature's IDs from the existing ones. For each listed signature it
        /// takes the trailing run of digits in SignatureID, KeyInfoID, SignatureValueID and
        /// SignedPropertiesID, keeps the largest, and adds one.
        /// </summary>
        public string AzurirajOznakuNovogPotpisa()
        {
            string myRetVal = "*** Usli smo u metodu AzurirajOznakuNovogPotpisa.";
            int XAdES_Max = 0;
            string vrednostBroja = null;

            int loopTo;
            int pozicija = 0;
            int broj = 0;
            try
            {

                myRetVal = myRetVal + "*** Prolazimo kroz SpisakPrethodnihPotpisa.";

                myRetVal = myRetVal + "*** Pregleda se SignatureID, KeyInfoID, SignatureValueID i SignedPropertiesID.";
                myRetVal = myRetVal + "*** Uzimamo poslednju cifru sa kraja, ako je uopste ima. Najveca od njih ide u max.";

                // An empty list skips this loop, so the new mark is "1".
                foreach (var stavka in SpisakPrethodnihPotpisa)
                {
                    XAdES_EPES objXadesEPES = (XAdES_EPES)stavka.Item;

                    vrednostBroja = "";
                    loopTo = objXadesEPES.SignatureID.Length - 1;
                    pozicija = 0;
                    // A digit extends the run and any other character resets it, so only digits at
                    // the very end remain. E.g. "Sig-12" gives "12", "ID3a45" gives "45", and
                    // "S12x" gives nothing.
                    for (; pozicija <= loopTo; pozicija++)
                    {
                        if (char.IsDigit(objXadesEPES.SignatureID[pozicija]))
                        {
                            vrednostBroja = vrednostBroja + objXadesEPES.SignatureID[pozicija];
                        }
                        else
                        {
                            vrednostBroja = "";
                        }
                    }

                    // An ID that does not end in a digit counts as 0.
                    if (string.IsNullOrEmpty(vrednostBroja))
                    {
                        broj = 0;
                    }
                    else
                    {
                        // Int16 parsing makes a run above 32767 throw. The exception is caught
                        // below, so OznakaNovogPotpisa keeps its old value.
                        broj = Convert.ToInt16(vrednostBroja);
                    }


                    if (broj > XAdES_Max)
                    {
                        XAdES_Max = broj;
                    }

                    // Same trailing-digit scan for KeyInfoID.
                    vrednostBroja = "";
                    loopTo = objXadesEPES.KeyInfoID.Length - 1;
                    pozicija = 0;
                    for (; pozicija <= loopTo; pozicija++)
                    {
                        if (char.IsDigit(objXadesEPES.KeyInfoID[pozicija]))
                        {
                            vrednostBroja = vrednostBroja + objXadesEPES.KeyInfoID[pozicija];
                        }
                        else
                        {
                            vrednostBroja = "";
                        }
                    }
                    if (string.IsNullOrEmpty(vrednostBroja))
                    {
                        broj = 0;
                    }
                    else
                    {
                        broj = Convert.ToInt16(vrednostBroja);
                    }

                    if (XAdES_Max < broj)
                    {
                        XAdES_Max = broj;
                    }

                    // Same trailing-digit scan for SignatureValueID.
                    vrednostBroja = "";
                    loopTo = objXadesEPES.SignatureValueID.Length - 1;
                    pozicija = 0;
                    for (; pozicija <= loopTo; pozicija++)
                    {
                        if (char.IsDigit(objXadesEPES.SignatureValueID[pozicija]))
                        {
                            vrednostBroja = vrednostBroja + objXadesEPES.SignatureValueID[pozicija];
                        }
                        else
                        {
                            vrednostBroja = "";
                        }
                    }
                    if (string.IsNullOrEmpty(vrednostBroja))
                    {
                        broj = 0;
                    }
                    else
                    {
                        broj = Convert.ToInt16(vrednostBroja);
                    }


                    if (XAdES_Max < broj)
                    {
                        XAdES_Max = broj;
                    }

                    // Same trailing-digit scan for SignedPropertiesID.
                    vrednostBroja = "";
                    loopTo = objXadesEPES.SignedPropertiesID.Length - 1;
                    pozicija = 0;
                    for (; pozicija <= loopTo; pozicija++)
                    {
                        if (char.IsDigit(objXadesEPES.SignedPropertiesID[pozicija]))
                        {
                            vrednostBroja = vrednostBroja + objXadesEPES.SignedPropertiesID[pozicija];
                        }
                        else
                        {
                            vrednostBroja = "";
                        }
                    }
                    if (string.IsNullOrEmpty(vrednostBroja))
                    {
                        broj = 0;
                    }
                    else
                    {
                        broj = Convert.ToInt16(vrednostBroja);
                    }


                    if (XAdES_Max < broj)
                    {
                        XAdES_Max = broj;
                    }

                }

                // E.g. IDs ending in 1, 2, 2 and 1 give a maximum of 2, so the new mark is "3".
                XAdES_Max = XAdES_Max + 1;
                OznakaNovogPotpisa = XAdES_Max.ToString();
                myRetVal = myRetVal + "*** Pronasli smo max: " + XAdES_Max.ToString();
            }
            catch (Exception)
            {
            }

            return myRetVal;
        }



        /// <summary>
        /// Runs the same two-mode file check as the one-argument version, with the given algorithm
        /// for all hashing.
        /// </summary>
        public bool UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(bool IzracunajHash, EnumAlgoritam  hashAlgoritam)
        {
            // Kept for the re-checks that pass no algorithm, so they hash the file the same way.
            this.hashAlgoritam = hashAlgoritam;
            bool myRetVal = false;
            try
            {

                string docHashValue = "";
                string xdocHashValue = "";


                SigningFunctions.opResponse.AdditionalInfo += " *** Pokusavamo racunanje hash vrednosti fajla. ";
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Pokusavamo racunanje hash vrednosti fajla. ";

                if ((IzracunajHash))
                {
                    SadrzajFajlHashValue = "";

                    if ((Razno.HashStringFromFile(SadrzajFajlPath, ref SadrzajFajlHashValue, hashAlgoritam) == false))
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Izvrsili smo hash-iranje fajla koji potpisujemo. Hash: " + SadrzajFajlHashValue;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Izvrsili smo hash-iranje fajla koji potpisujemo. Hash: " + SadrzajFajlHashValue;

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }
                else
                {
                    if ((Razno.HashStringFromFile(SadrzajFajlPath, ref docHashValue, hashAlgoritam) == false))
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Racunamo hash radi poredjenja. Hash: " + SadrzajFajlHashValue;
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Racunamo hash radi poredjenja. Hash: " + SadrzajFajlHashValue;

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }

                if ((File.Exists(XMLPotpisFajlPath)))
                {
                    SigningFunctions.opResponse.AdditionalInfo += " *** Postoji putanja do fajla sa potpisima. ";
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Postoji putanja do fajla sa potpisima. ";

                    if (!PrviPotpis)
                    {
                        if ((IzracunajHash))
                        {
                            XMLPotpisFajlHashValue = "";

                            if ((Razno.HashStringFromFile(XMLPotpisFajlPath, ref this.XMLPotpisFajlHashValue, hashAlgoritam) == false))
                            {
                                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                                return myRetVal;
                            }
                        }
                        else
                        {
                            if ((Razno.HashStringFromFile(XMLPotpisFajlPath, ref xdocHashValue, hashAlgoritam) == false))
                            {
                                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                                return myRetVal;
                            }
                        }
                    }
                    else
                    {
                        if ((PocetniParametri.Operacija == enumOperacija.Potpisivanje))
                        {
                            File.Delete(XMLPotpisFajlPath);
                        }
                    }
                }
                else
                {
                    if (!PrviPotpis)
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Ne postoji fajl sa potpisima, a mora postojati posto nije prvi potpis. ";
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Ne postoji fajl sa potpisima, a mora postojati posto nije prvi potpis. ";

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }

                if ((IzracunajHash) == false)
                {
                    if ((docHashValue ?? "") != (SadrzajFajlHashValue ?? ""))
                    {
                        SigningFunctions.opResponse.AdditionalInfo += " *** Poredjenje hash vrednosti ukazuje da je fajl za potpisivanje izmenjen. ";
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Poredjenje hash vrednosti ukazuje da je fajl za potpisivanje izmenjen. ";

                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                    if ((xdocHashValue ?? "") != (XMLPotpisFajlHashValue ?? ""))
                    {
                        this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                        return myRetVal;
                    }
                }

                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.OK;
                myRetVal = true;
            }
            catch (Exception ex)
            {
                this.Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                SigningFunctions.opResponse.AdditionalInfo += " *** Doslo je do greske pri proveri fajla za potpisivanje: " + ex.Message;
                SigningFunctions.webApiXadesStartResponse.AdditionalInfo += " *** Doslo je do greske pri proveri fajla za potpisivanje: " + ex.Message;
            }

            return myRetVal;

        }

        /// <summary>
        /// Runs the two-mode hash check on XmlContent instead of files. There is no signatures file
        /// or PrviPotpis handling here, the algorithm is not stored in hashAlgoritam, and only the
        /// web API log is written.
        /// </summary>
        public bool UtvrdjivanjeStatusaXmlStringaZaPotpisVerifikaciju(bool IzracunajHash, EnumAlgoritam hashAlgoritam)
        {
            bool myRetVal = false;
            try
            {
                string xdocHashValue = "";

                // Null or empty content fails before any hashing.
                if (string.IsNullOrEmpty(XmlContent))
                {
                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo
                        += $" *** XML sadrzaj je prazan.";

                    Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;
                    return false;
                }

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo
                    += " *** Racunamo hash XML stringa. ";

                if (IzracunajHash)
                {
                    SadrzajFajlHashValue = "";

                    // The recorded hash is kept in the same field the file check uses, so a later
                    // string check must follow a string-recording call, not a file one.
                    if (Razno.HashStringFromContent(XmlContent, ref SadrzajFajlHashValue, hashAlgoritam) == false)
                    {
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo
                            += " *** Greska pri hash-iranju XML stringa.";

                        Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;
                        return false;
                    }

                    SigningFunctions.webApiXadesStartResponse.AdditionalInfo
                        += $" *** Hash XML stringa: {SadrzajFajlHashValue}";
                }
                else
                {
                    if (Razno.HashStringFromContent(XmlContent, ref xdocHashValue, hashAlgoritam) == false)
                    {
                        Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;
                        return false;
                    }

                    // The fresh hash of the current content must equal the recorded one; any
                    // change to the string gives Greska.
                    if ((xdocHashValue ?? "") != (SadrzajFajlHashValue ?? ""))
                    {
                        SigningFunctions.webApiXadesStartResponse.AdditionalInfo
                            += " *** XML sadrzaj je izmenjen.";

                        Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;
                        return false;
                    }
                }

                Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.OK;
                myRetVal = true;
            }
            catch (Exception ex)
            {
                // Any exception during hashing gives Greska and false, and its message goes to the
                // web API log.
                Status.BrojStatusa = Statusi.enumStatusiFajlaZaPotpis.Greska;

                SigningFunctions.webApiXadesStartResponse.AdditionalInfo
                    += $" *** Greska: {ex.Message}";
            }

            return myRetVal;
        }
    }
}
