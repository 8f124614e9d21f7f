/*
 * Runs the XAdES signing library end to end against the shared Okruzenje fixture, which supplies a
 * test CA, a signing certificate in the current user's store, a time-stamp server and a folder for
 * new files. Tests sign files and XML strings through SigningFunctions, Potpisivanje and
 * DigitalSignController, then load the written signatures and check elements in the XML-DSig and
 * XAdES 1.3.2 namespaces. Extra certificates are put into the store through Stores, added before
 * the request that then looks them up in SigningFunctions.SpisakDozvoljenihSertifikata, and
 * removed when the test's using scope ends.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;
using Stubs.Services;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp;
using Xunit;

namespace Tests;

/// <summary>
/// IClassFixture makes xUnit create one Okruzenje for all tests in this class and pass it to the
/// constructor, so the CA, certificate, time-stamp server and folder are shared across tests.
/// </summary>
public class XadesTests : IClassFixture<Okruzenje>
{
    /// <summary>
    /// Namespace URIs passed to GetElementsByTagName so elements are found by namespace and local
    /// name whatever prefix the signature uses.
    /// </summary>
    private const string Xades = "http://uri.etsi.org/01903/v1.3.2#";
    private const string XmlDsig = "http://www.w3.org/2000/09/xmldsig#";
    private readonly Okruzenje okruzenje;

    public XadesTests(Okruzenje okruzenje)
    {
        this.okruzenje = okruzenje;
    }

    /// <summary>
    /// Loads a file for reading element values; PreserveWhitespace is not set, so the test that
    /// edits and re-signs a signature loads its own document with it set.
    /// </summary>
    private static XmlDocument Ucitaj(string putanja)
    {
        var dokument = new XmlDocument();
        dokument.Load(putanja);
        return dokument;
    }

    /// <summary>
    /// Builds a controller that finds its certificate in the CurrentUser store by the subject "Test
    /// Potpisnik", the fixture's signing certificate; no serial number is given here.
    /// </summary>
    private static SigningUtilities.DigitalSignController Kontroler() => new SigningUtilities.DigitalSignController(
        new SigningUtilities.DigitalSignControllerSetting { CertificateStoreLocation = "CurrentUser", CertificateSubject = "Test Potpisnik" });

    /// <summary>
    /// Verifies the first signature in a file through a Potpisivanje built from empty file and
    /// parameter objects; used for XML signed by DigitalSignController.
    /// </summary>
    private static bool ProveriPrviPotpis(string fajl) =>
        new Potpisivanje(new FajlZaPotpisVerifikaciju(), new SigningParameters()).VerifyDetachedSignature(fajl);

    /// <summary>
    /// WebSignStart, then WebSignStartXml, each on its own SigningFunctions, for a new file and "&lt;a/&gt;", with the
    /// given certificate.
    /// </summary>
    private IEnumerable<WebApiXadesStartResponse> WebStartovi(string ime, X509Certificate2 sertifikat)
    {
        // Each delegate runs one of the two web start methods, so every yielded response comes
        // from a fresh SigningFunctions and a fresh file; the sequence is lazy, so nothing runs
        // until the caller enumerates it.
        foreach (Func<SigningFunctions, SigningRequest, WebApiXadesStartResponse> start in new Func<SigningFunctions, SigningRequest, WebApiXadesStartResponse>[] { (f, z) => f.WebSignStart(z), (f, z) => f.WebSignStartXml(z) })
        {
            var funkcije = new SigningFunctions();
            // The request is built before the certificate lookup below, and its selected
            // certificate is replaced afterwards.
            SigningRequest zahtev = okruzenje.Zahtev(funkcije, okruzenje.NoviFajl(ime, "x"), false);
            zahtev.XmlContent = "<a/>";
            // Single fails the test if the certificate is missing from the allowed list or listed
            // twice, so the caller must have put it into the store first.
            zahtev.SelectedCertificate = SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == sertifikat.Thumbprint);
            yield return start(funkcije, zahtev);
        }
    }

    [Fact]
    public void PopuniListuSertifikata_ListsStoreCertificateWithChainStatus()
    {
        var funkcije = new SigningFunctions();

        // IzabraniSertifikat returns the fixture certificate as the library lists it, with its
        // status and chain root filled in.
        PocetniParametri.SertifikatSaStatusom izabrani = okruzenje.IzabraniSertifikat(funkcije);

        Assert.Equal(Statusi.enumStatusSertifikata.OKToSign, izabrani.StatusSertifikata.BrojStatusa);
        Assert.Equal(okruzenje.Ca.Root.Thumbprint, izabrani.Root.Thumbprint);
        Assert.Equal("Test Potpisnik", funkcije.GetIssuedToByCertificate(izabrani.cert));
        Assert.StartsWith("Stand-in Root CA", funkcije.GetIssuedByByCertifiacte(izabrani.cert));
        // Both sides use ToShortDateString, so the comparison holds under any current culture.
        Assert.Equal(okruzenje.Sertifikat.NotBefore.ToShortDateString(), funkcije.GetNotBeforeByCertificate(izabrani.cert));
        Assert.Equal(okruzenje.Sertifikat.NotAfter.ToShortDateString(), funkcije.GetNotAfterByCertificate(izabrani.cert));
        // PopuniListuSertifikataCG refills the static list, and the fixture certificate must still
        // be in it afterwards.
        funkcije.PopuniListuSertifikataCG();
        Assert.Contains(SigningFunctions.SpisakDozvoljenihSertifikata, s => s.cert.Thumbprint == okruzenje.Sertifikat.Thumbprint);
        // qcStatements: QcCompliance, QcLimitValue { "EUR", 5000, 2 }, QcRetentionPeriod 15, QcSSCD
        byte[] qc = Convert.FromHexString("30393008060604008E460101" + "3016060604008E460102300C130345555202021388020102" + "300B060604008E46010302010F" + "3008060604008E460104");
        string qcIzjava = null, sscd = null, limit = null, period = null, greska = null;
        // Results come back through the ref parameters; greska stays null or empty when the
        // structure parses.
        Sertifikati.ConvertQCfromASN1toString(qc, ref qcIzjava, ref sscd, ref limit, ref period, ref greska);
        Assert.True(string.IsNullOrEmpty(greska), greska);
        Assert.Equal(("Qualified certificate", PocetniParametri.TXTPoruke[863]), (qcIzjava, sscd));
        // The limit is Amount × 10^Exponent: 5000 × 10² = 500000, formatted with N2 in the current
        // culture, as the expected string's own format does.
        Assert.Equal($"Transaction value limit: {500000d:N2} EUR (Amount: 5000, Exponent: 2, Currency: EUR)", limit);
        Assert.Equal("Retention period: 15 years", period);
    }

    [Fact]
    public void Sign_WritesDetachedSignatureWithCommitmentAndTimestamp()
    {
        var funkcije = new SigningFunctions();
        string fajl = okruzenje.NoviFajl("dokument.txt", "sadrzaj za potpis");
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, fajl, true);
        // The commitment is set by its OID alone, and the same OID must come back as the
        // CommitmentTypeId text.
        zahtev.SelectedCommitment = new SignaturePolicy.structCommitment { Id = "1.2.840.113549.1.9.16.6.5" };

        SigningResponse odgovor = funkcije.Sign(zahtev);

        Assert.True(odgovor.IsSigningSuccessful, odgovor.ErrorDescription);
        XmlDocument dokument = Ucitaj(fajl + ".xml");
        // One Signature, one SigningTime and one SigningCertificateV2, since the file had no
        // earlier signature.
        Assert.Single(dokument.GetElementsByTagName("Signature", XmlDsig));
        Assert.Single(dokument.GetElementsByTagName("SigningTime", Xades));
        Assert.Single(dokument.GetElementsByTagName("SigningCertificateV2", Xades));
        Assert.Equal("1.2.840.113549.1.9.16.6.5", dokument.GetElementsByTagName("CommitmentTypeId", Xades)[0].InnerText.Trim());
        // The time stamp is stored Base64-encoded in EncapsulatedTimeStamp and parsed with the
        // same TimeStampToken class the client uses.
        var token = new TimeStampToken(Convert.FromBase64String(dokument.GetElementsByTagName("EncapsulatedTimeStamp", Xades)[0].InnerText));
        // A one-minute window either side of now allows for the time between signing and this
        // check.
        Assert.InRange(token.Time.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public void Potpisi_SignsEachFileOfABatchWithItsOwnReferenceAndReportsSuccess()
    {
        // One SigningParameters instance is used for both requests, with SHA-256 as the hash
        // algorithm.
        var param = new SigningParameters { HashAlgoritam = EnumAlgoritam.SHA256 };
        var fajlovi = new List<AllCollections>();
        SigningRequest zahtev = null;
        foreach (string ime in new[] { "serija1.txt", "serija2.txt" })
        {
            zahtev = okruzenje.Zahtev(new SigningFunctions(), okruzenje.NoviFajl(ime, ime), false);
            Assert.True(param.SetParameters(zahtev.Language, zahtev.SigningFile, zahtev.SignatureFile, zahtev.FirstSignature, zahtev.Operation, zahtev.Commitments, zahtev.Policies, zahtev.Templates));
            fajlovi.AddRange(param.FajloviZaPotpisivanje);
        }
        // After the loop the parameter list holds what the last SetParameters call put in; adding
        // the first collected entry back makes it name both files.
        param.FajloviZaPotpisivanje.AddRange(fajlovi.Take(1));
        foreach (FajlZaPotpisVerifikaciju fajl in param.FajloviZaPotpisivanje.Select(a => a.Item))
        {
            // Each listed file has its status determined with SHA-256 and
            // AzurirajOznakuNovogPotpisa called, both before Potpisi runs.
            Assert.True(fajl.UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju(true, EnumAlgoritam.SHA256));
            fajl.AzurirajOznakuNovogPotpisa();
        }

        // Potpisi starts from the second file's object, yet the loop below expects each listed
        // file's signature file to hold its own single file reference.
        SigningResponse odgovor = new Potpisivanje((FajlZaPotpisVerifikaciju)fajlovi[1].Item, param).Potpisi(zahtev.SelectedPolicy, default, zahtev.SelectedCertificate, false, zahtev.TimeServers, null);

        Assert.True(odgovor.IsSigningSuccessful, odgovor.ErrorDescription);
        Assert.Equal(("Successful", PocetniParametri.ExitCodeBezKomitmenta), (odgovor.SigningStatus, odgovor.ExitCode));
        foreach (FajlZaPotpisVerifikaciju fajl in param.FajloviZaPotpisivanje.Select(a => a.Item))
        {
            // Selecting by local name and the "file:" URI prefix finds the content reference;
            // Single fails if a signature file has none or several.
            XmlNode referenca = Ucitaj(fajl.XMLPotpisFajlPath).SelectNodes("//*[local-name()='Reference'][starts-with(@URI,'file:')]").Cast<XmlNode>().Single();
            // The reference URI must end with that file's own content name, not with the other
            // file of the batch.
            Assert.EndsWith(Path.GetFileName(fajl.SadrzajFajlPath), referenca.Attributes["URI"].Value);
        }

        // Several XML contents in one web start: the signature returned covers the last content alone.
        var sadrzaji = new List<AllCollections>();
        foreach (string xml in new[] { "<a/>", "<b/>" })
        {
            // SetParametersXml takes one XML content per call; as with files, the first collected
            // entry is put back, here at the front of the list.
            Assert.True(param.SetParametersXml(zahtev.Language, xml, true, zahtev.Operation, zahtev.Commitments, zahtev.Policies, zahtev.Templates));
            sadrzaji.AddRange(param.FajloviZaPotpisivanje);
        }
        param.FajloviZaPotpisivanje.InsertRange(0, sadrzaji.Take(1));
        foreach (FajlZaPotpisVerifikaciju sadrzaj in param.FajloviZaPotpisivanje.Select(a => a.Item))
            Assert.True(sadrzaj.UtvrdjivanjeStatusaXmlStringaZaPotpisVerifikaciju(true, EnumAlgoritam.SHA256));
        PotpisiWebStartResponse web = new Potpisivanje((FajlZaPotpisVerifikaciju)sadrzaji[1].Item, param).PotpisiWebXml(zahtev.SelectedPolicy, default, zahtev.SelectedCertificate, false, zahtev.TimeServers, null);
        // A Reference with an empty URI covers the enclosing document; exactly one means one
        // content was signed.
        Assert.Single(web.XMLinProgress.SelectNodes("//*[local-name()='Reference'][@URI='']"));
    }

    [Fact]
    public void SecondSignerInProcess_GetsOwnIdsAndCountersigns_DeleteRemovesLastThenFile()
    {
        // The second signer's certificate comes from the fixture CA and is put in CurrentUser\My
        // before the request is built, so it can be picked from the allowed list below.
        X509Certificate2 petar = okruzenje.Ca.IssueSigningCertificate("Petar");
        using var prodavnica = new Stores().Add(StoreName.My, petar);
        var funkcije = new SigningFunctions();
        string fajl = okruzenje.NoviFajl("zapisnik.txt", "zapisnik");
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, fajl, false);
        Assert.True(funkcije.Sign(zahtev).IsSigningSuccessful);

        // The second Sign overload runs on the same instance that signed the file, with no
        // request; the new signature is expected in the same signature file.
        funkcije.Sign(null, default, SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == petar.Thumbprint), false, null);

        XmlNodeList potpisi = Ucitaj(fajl + ".xml").GetElementsByTagName("Signature", XmlDsig);
        // Ids are numbered in order: the first signature is Signature1, the added one Signature2.
        Assert.Equal(new[] { "Signature1", "Signature2" }, potpisi.Cast<XmlElement>().Select(p => p.GetAttribute("Id")));
        // The countersignature is a Reference in the second SignedInfo whose Type is the XAdES
        // CountersignedSignature URI.
        var kontra = potpisi[1].SelectSingleNode("*[local-name()='SignedInfo']/*[@Type='http://uri.etsi.org/01903#CountersignedSignature']");
        // Its URI points at the first signature's SignatureValue element, whose Id is
        // SignatureValue1.
        Assert.Equal("#SignatureValue1", kontra.Attributes["URI"].Value);
        zahtev.Operation = "D";
        // Each Delete on a new instance removes the last signature: first Petar's, leaving
        // Signature1 with the fixture certificate; the second Delete removes the only one left,
        // and with it the signature file.
        SigningResponse odgovor = new SigningFunctions().Delete(zahtev);
        Assert.True(odgovor.IsDeletingSuccessful, odgovor.ErrorDescription);
        // The two deletions report different exit codes, ExitCodeObrisao and then
        // ExitCodeObrisaoJediniPotpis, so a caller can tell whether the file was removed.
        Assert.Equal(PocetniParametri.ExitCodeObrisao, odgovor.ExitCode);
        XmlElement ostao = (XmlElement)Ucitaj(fajl + ".xml").GetElementsByTagName("Signature", XmlDsig).Cast<XmlNode>().Single();
        Assert.Equal("Signature1", ostao.GetAttribute("Id"));
        Assert.Contains(Convert.ToBase64String(okruzenje.Sertifikat.RawData), ostao.InnerXml);
        odgovor = new SigningFunctions().Delete(zahtev);
        Assert.True(odgovor.IsDeletingSuccessful, odgovor.ErrorDescription);
        Assert.Equal(PocetniParametri.ExitCodeObrisaoJediniPotpis, odgovor.ExitCode);
        Assert.False(File.Exists(fajl + ".xml"));
        // Delete registered the library's signature descriptions; XML signatures still check after it.
        Assert.True(ProveriPrviPotpis(okruzenje.NoviFajl("posle.xml", Kontroler().GetSignedXmlString("<a/>"))));
    }

    [Fact]
    public void Sign_OnFileSignedEarlier_ChecksTheEarlierSignatureFirst()
    {
        string fajl = okruzenje.NoviFajl("a.txt", "prvi tekst");
        Assert.True(new SigningFunctions().Sign(okruzenje.Zahtev(new SigningFunctions(), fajl, false)).IsSigningSuccessful);
        // The signature file's bytes are kept to prove that a refused signing leaves it as it was.
        byte[] potpisi = File.ReadAllBytes(fajl + ".xml");
        // Changing the content makes the earlier signature's file reference digest no longer
        // match.
        File.WriteAllText(fajl, "izmenjen tekst");

        var funkcije = new SigningFunctions();
        SigningResponse odgovor = funkcije.Sign(okruzenje.Zahtev(funkcije, fajl, false));

        Assert.False(odgovor.IsSigningSuccessful);
        // The refusal text is compared with loaded message 192, not with a fixed string, so it
        // follows the loaded language.
        Assert.Contains(PocetniParametri.TXTPoruke[192], odgovor.ErrorDescription);
        Assert.Equal(potpisi, File.ReadAllBytes(fajl + ".xml"));

        // An earlier signature with another signature method is listed as not understood too.
        string drugaMetoda = File.ReadAllText(fajl + ".xml").Replace("xmldsig-more#rsa-sha256", "xmldsig-more#rsa-sha512");
        // The file is rewritten with the changed SignatureMethod URI, and the last assert checks
        // that the refusal left this text as written.
        File.WriteAllText(fajl + ".xml", drugaMetoda);
        funkcije = new SigningFunctions();
        odgovor = funkcije.Sign(okruzenje.Zahtev(funkcije, fajl, false));
        Assert.False(odgovor.IsSigningSuccessful);
        Assert.Contains(PocetniParametri.TXTPoruke[192], odgovor.ErrorDescription);
        Assert.Equal(drugaMetoda, File.ReadAllText(fajl + ".xml"));
    }

    [Fact]
    public void EarlierSignatures_AreVerifiedEachByItsOwnIdAndCertificateDigestMethod()
    {
        // Two signatures without their file references (no runtime here resolves a file: URI): the first is left
        // broken, the second names its certificate by a SHA-512 digest and is signed again.
        string fajl = okruzenje.NoviFajl("provera.txt", "x");
        var funkcije = new SigningFunctions();
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, fajl, false);
        Assert.True(funkcije.Sign(zahtev).IsSigningSuccessful);
        // A second signature with the same certificate is added to the same file through the
        // request-less Sign overload.
        funkcije.Sign(null, default, zahtev.SelectedCertificate, false, null);
        // PreserveWhitespace keeps text nodes as saved, so the digests and signature value
        // computed below match what a verifier canonicalizes from the file.
        var dokument = new XmlDocument { PreserveWhitespace = true };
        dokument.Load(fajl + ".xml");
        // Removing every file reference changes both SignedInfo elements; the first signature is
        // left that way, so its SignatureValue no longer matches.
        foreach (XmlNode r in dokument.SelectNodes("//*[local-name()='Reference'][starts-with(@URI,'file:')]"))
            r.ParentNode.RemoveChild(r);
        XmlElement drugi = (XmlElement)dokument.GetElementsByTagName("Signature", XmlDsig)[1];
        XmlNode certDigest = drugi.GetElementsByTagName("CertDigest", Xades)[0];
        ((XmlElement)certDigest.FirstChild).SetAttribute("Algorithm", "http://www.w3.org/2001/04/xmlenc#sha512");
        certDigest.LastChild.InnerText = Convert.ToBase64String(SHA512.HashData(okruzenje.Sertifikat.RawData));
        using RSA kljuc = okruzenje.Sertifikat.GetRSAPrivateKey();
        // SignedXml is used only to compute each remaining Reference's digest; ComputeSignature
        // needs SigningKey set even though its own signature value is not used.
        var racunar = new SignedXml(dokument) { SigningKey = kljuc };
        racunar.LoadXml(drugi);
        racunar.ComputeSignature();
        XmlNodeList reference = drugi.SelectNodes("*[local-name()='SignedInfo']/*[local-name()='Reference']");
        for (int i = 0; i < reference.Count; i++)
            reference[i].LastChild.InnerText = Convert.ToBase64String(((Reference)racunar.SignedInfo.References[i]).DigestValue);
        var signedInfo = new XmlDocument { PreserveWhitespace = true };
        signedInfo.LoadXml(drugi.SelectSingleNode("*[local-name()='SignedInfo']").OuterXml);
        byte[] bajtovi = null;
        // The SignedInfo is copied into its own document and canonicalized by the library's C14N
        // helper, and those bytes are signed with SHA-256 and PKCS#1 v1.5.
        Razno.OSAC14NTransformBytes(signedInfo, ref bajtovi);
        drugi.SelectSingleNode("*[local-name()='SignatureValue']").InnerText = Convert.ToBase64String(kljuc.SignData(bajtovi, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        dokument.Save(fajl + ".xml");

        var fajlZaProveru = new FajlZaPotpisVerifikaciju { SadrzajFajlPath = fajl, XMLPotpisFajlPath = fajl + ".xml" };
        // SpisakPrethodnihPotpisa is expected in document order: index 0 is the broken first
        // signature, index 1 the re-signed one.
        fajlZaProveru.IzvuciPrethodnePotpise(false, DateTime.Now);

        XAdES_EPES[] potpisi = fajlZaProveru.SpisakPrethodnihPotpisa.Select(a => (XAdES_EPES)a.Item).ToArray();
        Assert.False(potpisi[0].SignatureCryptoValid);
        Assert.True(potpisi[1].SignatureCryptoValid);
        Assert.True(potpisi[1].CertificateValid);
    }

    [Fact]
    public void Sha384Certificate_SignsAndStartsWebSigningWithSha384()
    {
        // The third argument sets the certificate's signature algorithm to SHA384WithRSA; the
        // library must take SHA-384 from it for the signature and every digest.
        X509Certificate2 sha384 = okruzenje.Ca.IssueSigningCertificate("Potpisnik SHA384", null, "SHA384WithRSA");
        using var prodavnica = new Stores().Add(StoreName.My, sha384);
        var funkcije = new SigningFunctions();
        string fajl = okruzenje.NoviFajl("sha384.txt", "sadrzaj za potpis");
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, fajl, false);
        zahtev.SelectedCertificate = SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == sha384.Thumbprint);

        SigningResponse odgovor = funkcije.Sign(zahtev);

        Assert.True(odgovor.IsSigningSuccessful, odgovor.ErrorDescription);
        XmlDocument dokument = Ucitaj(fajl + ".xml");
        Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha384", ((XmlElement)dokument.GetElementsByTagName("SignatureMethod", XmlDsig)[0]).GetAttribute("Algorithm"));
        var referenca = dokument.SelectSingleNode("//*[local-name()='Reference'][starts-with(@URI,'file:')]");
        // The file reference digest must be SHA-384 of the exact file bytes.
        Assert.Equal(Convert.ToBase64String(SHA384.HashData(File.ReadAllBytes(fajl))), referenca.LastChild.InnerText);
        // A second signature with the same certificate must also succeed, leaving two.
        funkcije.Sign(null, default, zahtev.SelectedCertificate, false, null);
        Assert.Equal(2, Ucitaj(fajl + ".xml").GetElementsByTagName("Signature", XmlDsig).Count);

        // Both web starts must use rsa-sha384 for SignatureMethod and sha384 for every
        // DigestMethod in the XML in progress.
        foreach (WebApiXadesStartResponse webOdgovor in WebStartovi("web384.txt", sha384))
        {
            Assert.True(webOdgovor.SuccessfulXadesStart, webOdgovor.ErrorDescription);
            XmlDocument uToku = webOdgovor.XmlFileWithSignatureInProgress;
            Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#rsa-sha384", ((XmlElement)uToku.GetElementsByTagName("SignatureMethod", XmlDsig)[0]).GetAttribute("Algorithm"));
            Assert.All(uToku.GetElementsByTagName("DigestMethod", XmlDsig).Cast<XmlElement>(), e => Assert.Equal("http://www.w3.org/2001/04/xmldsig-more#sha384", e.GetAttribute("Algorithm")));
        }
    }

    [Fact]
    public void LoadXML_ReadsAnIndentedSignature_AndWantsKeyInfoSigned()
    {
        string fajl = okruzenje.NoviFajl("citanje.txt", "x");
        Assert.True(new SigningFunctions().Sign(okruzenje.Zahtev(new SigningFunctions(), fajl, false)).IsSigningSuccessful);
        var uvuceno = new XmlDocument { PreserveWhitespace = true };
        // XDocument.ToString indents the XML, and PreserveWhitespace keeps that indentation, so
        // LoadXML must read a signature with whitespace text nodes between its elements.
        uvuceno.LoadXml(XDocument.Load(fajl + ".xml").ToString());
        var potpis = new XAdES_EPES();

        Assert.True(potpis.LoadXML((XmlElement)uvuceno.GetElementsByTagName("Signature", XmlDsig)[0], "1"), potpis.StatusPotpisa.OpisGreske);

        XmlDocument dokument = Ucitaj(fajl + ".xml");
        // Removing the Reference to #KeyInfo1 leaves KeyInfo unsigned, and LoadXML must then fail
        // with that message in StatusPotpisa.
        XmlNode keyInfo = dokument.SelectSingleNode("//*[local-name()='Reference'][@URI='#KeyInfo1']");
        keyInfo.ParentNode.RemoveChild(keyInfo);
        potpis = new XAdES_EPES();
        Assert.False(potpis.LoadXML((XmlElement)dokument.GetElementsByTagName("Signature", XmlDsig)[0], "1"));
        Assert.Contains("Element <KeyInfo> must be signed.", potpis.StatusPotpisa.OpisGreske);
    }

    [Fact]
    public void WebSignStartAndEnd_WriteTheSignatureFile()
    {
        var funkcije = new SigningFunctions();
        string fajl = okruzenje.NoviFajl("web.txt", "web sadrzaj");
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, fajl, true);

        // WebSignStart returns BytesToBeSigned and the XML in progress; the signature value is
        // made here with the certificate's RSA key, SHA-256 and PKCS#1 v1.5.
        WebApiXadesStartResponse start = funkcije.WebSignStart(zahtev);
        Assert.True(start.SuccessfulXadesStart, start.ErrorDescription);
        byte[] potpis = okruzenje.Sertifikat.GetRSAPrivateKey().SignData(start.BytesToBeSigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The same instance finishes with the in-progress XML, the raw signature bytes, the TSA
        // URL and start.XMLPotpisFajlPath; the test then expects the signature file at fajl +
        // ".xml" with one time stamp.
        PotpisiWebEndResponse kraj = funkcije.WebSignEnd("", start.XmlFileWithSignatureInProgress, potpis, true, okruzenje.Tsa.Url, start.XMLPotpisFajlPath);

        Assert.True(kraj.Success, kraj.ErrorDescription);
        XmlDocument dokument = Ucitaj(fajl + ".xml");
        // The external signature value must be stored unchanged as the SignatureValue text.
        Assert.Equal(Convert.ToBase64String(potpis), dokument.GetElementsByTagName("SignatureValue", XmlDsig)[0].InnerText);
        Assert.Single(dokument.GetElementsByTagName("EncapsulatedTimeStamp", Xades));
        Assert.Equal("Signature1", ((XmlElement)dokument.GetElementsByTagName("Signature", XmlDsig)[0]).GetAttribute("Id"));
        Assert.Equal("SignatureValue1", ((XmlElement)dokument.GetElementsByTagName("SignatureValue", XmlDsig)[0]).GetAttribute("Id"));

        // The same instance starts the next file's signature with that file alone, and the first file's signatures stay.
        WebApiXadesStartResponse drugi = funkcije.WebSignStart(okruzenje.Zahtev(funkcije, okruzenje.NoviFajl("web2.txt", "drugi"), false));
        Assert.True(drugi.SuccessfulXadesStart, drugi.ErrorDescription);
        // One file reference shows that the XML in progress was built for web2.txt alone.
        Assert.Single(drugi.XmlFileWithSignatureInProgress.SelectNodes("//*[local-name()='Reference'][starts-with(@URI,'file:')]"));
        Assert.True(File.Exists(fajl + ".xml"));

        // A later start reads the earlier signature first and refuses a changed file.
        File.WriteAllText(fajl, "izmenjen");
        funkcije = new SigningFunctions();
        // A fresh instance starting on the changed file must fail while checking the earlier
        // signature, with "prethodnih potpisa" in the message.
        start = funkcije.WebSignStart(okruzenje.Zahtev(funkcije, fajl, false));
        Assert.False(start.SuccessfulXadesStart);
        Assert.Contains("prethodnih potpisa", start.ErrorDescription);
        // The second file's earlier start result is unaffected by the refused start.
        Assert.True(drugi.SuccessfulXadesStart);
    }

    [Fact]
    public void WebSignStartXmlAndEnd_ReturnSignaturesXml()
    {
        var funkcije = new SigningFunctions();
        // The request still carries a file path, but WebSignStartXml signs XmlContent, and the end
        // step returns the signed XML as a string.
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, okruzenje.NoviFajl("nije.txt", ""), false);
        zahtev.XmlContent = "<Faktura><Iznos>100</Iznos></Faktura>";

        WebApiXadesStartResponse start = funkcije.WebSignStartXml(zahtev);
        Assert.True(start.SuccessfulXadesStart, start.ErrorDescription);
        byte[] potpis = okruzenje.Sertifikat.GetRSAPrivateKey().SignData(start.BytesToBeSigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // WebSignEndXml gets no TSA URL here.
        PotpisiWebEndResponse kraj = funkcije.WebSignEndXml("", start.XmlFileWithSignatureInProgress, potpis, false, null);

        Assert.True(kraj.Success, kraj.ErrorDescription);
        var dokument = new XmlDocument();
        dokument.LoadXml(kraj.SignedXmlContent);
        // The returned XML has a root element named Signatures.
        Assert.Equal("Signatures", dokument.DocumentElement.Name);
        Assert.Equal(Convert.ToBase64String(potpis), dokument.GetElementsByTagName("SignatureValue", XmlDsig)[0].InnerText);

        zahtev.XmlContent = "";
        // Empty content makes the start fail, and text that is not XML fails with the named
        // method's error message.
        Assert.False(funkcije.WebSignStartXml(zahtev).SuccessfulXadesStart);
        zahtev.XmlContent = "nije XML";
        Assert.Equal("Greska pri pozivu metode UtvrdjivanjeStatusaXmlStringaZaPotpisVerifikaciju.", funkcije.WebSignStartXml(zahtev).ErrorDescription);
    }

    [Fact]
    public void SignAndWebStarts_RefuseRevokedCertificateUnreachableAuthorityAndMissingFile()
    {
        X509Certificate2 opozvan = okruzenje.Ca.IssueSigningCertificate("Opozvani Potpisnik");
        // The revocation time is five minutes in the past, so it is already in effect when signing
        // runs.
        okruzenje.Ca.Revoke(opozvan, DateTime.UtcNow.AddMinutes(-5), 1);
        var drugaCa = new CertificationAuthority();
        // The second CA's root is trusted in the store, but the CA is disposed before signing, and
        // signing with its certificate must then fail.
        X509Certificate2 bezOdgovora = drugaCa.IssueSigningCertificate("Potpisnik Bez Odgovora");
        // A serial of 20 bytes, longer than the signature's decimal serial takes.
        X509Certificate2 dugSerijski = okruzenje.Ca.IssueSigningCertificate("Potpisnik Dug Serijski", null, "SHA256WithRSA", "7F" + new string('1', 38));
        using var prodavnice = new Stores().Add(StoreName.My, opozvan).Add(StoreName.Root, drugaCa.Root).Add(StoreName.My, bezOdgovora).Add(StoreName.My, dugSerijski);
        drugaCa.Dispose();
        var funkcije = new SigningFunctions();
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, okruzenje.NoviFajl("odbijen.txt", "x"), false);

        zahtev.SelectedCertificate = SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == opozvan.Thumbprint);
        SigningResponse odgovor = funkcije.Sign(zahtev);
        Assert.False(odgovor.IsSigningSuccessful);
        // A revoked certificate must give error code "719".
        Assert.Equal("719", odgovor.ErrorCode);

        zahtev.SelectedCertificate = SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == bezOdgovora.Thumbprint);
        Assert.False(new SigningFunctions().Sign(zahtev).IsSigningSuccessful);
        // A refused signing writes no signature file.
        Assert.False(File.Exists(zahtev.SignatureFile));

        // The refused signing leaves one list entry per certificate, and the trust check still runs through all.
        Assert.Single(PocetniParametri.SpisakDozvoljenihSertifikata, a => ((PocetniParametri.SertifikatSaStatusom)a.Item).cert.Thumbprint == opozvan.Thumbprint);
        var tacka = new SignaturePolicy.structCertificateTrustPoint { TrustPoint = okruzenje.Ca.Root };
        // CAOk with the fixture root as the only trust point returns true while the refused
        // certificates are still listed.
        Assert.True(new Potpisivanje(new FajlZaPotpisVerifikaciju(), new SigningParameters()).CAOk(new List<AllCollections> { new AllCollections { Item = tacka, Key = "1" } }));

        // A signature file outside the signed file's folder is refused.
        zahtev = okruzenje.Zahtev(funkcije, okruzenje.NoviFajl("drugi-folder.txt", "x"), false);
        zahtev.SignatureFile = Path.Combine(Path.GetTempPath(), "drugi-folder.txt.xml");
        Assert.False(new SigningFunctions().Sign(zahtev).IsSigningSuccessful);
        // Sign and WebSignStart both refuse a signature file in another folder.
        Assert.False(new SigningFunctions().WebSignStart(zahtev).SuccessfulXadesStart);

        // The web starts fail with their reason: a revoked certificate, and a missing file.
        foreach (WebApiXadesStartResponse webOdgovor in WebStartovi("web-odbijen.txt", opozvan))
        {
            Assert.False(webOdgovor.SuccessfulXadesStart);
            // Both web starts report the revocation, with "opozvan" in ErrorDescription.
            Assert.Contains("opozvan", webOdgovor.ErrorDescription);
        }
        // A signature that cannot be built fails the web starts too.
        Assert.All(WebStartovi("web-serijski.txt", dugSerijski), webOdgovor => Assert.False(webOdgovor.SuccessfulXadesStart));
        funkcije = new SigningFunctions();
        // A path in the fixture folder to a file that was never created.
        zahtev = okruzenje.Zahtev(funkcije, Path.Combine(okruzenje.Folder, "nema.txt"), false);
        WebApiXadesStartResponse nemaFajla = funkcije.WebSignStart(zahtev);
        Assert.False(nemaFajla.SuccessfulXadesStart);
        Assert.Equal("Greska pri pozivu metode UtvrdjivanjeStatusaFajlaZaPotpisVerifikaciju.", nemaFajla.ErrorDescription);
    }

    [Fact]
    public void DigitalSignController_SignsAndVerifiesEnvelopedXml()
    {
        SigningUtilities.DigitalSignController kontroler = Kontroler();
        using var prodavnica = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // GetX509Certificate is given the store, the issuing root's subject and the serial number,
        // and must return the fixture certificate.
        Assert.Equal(okruzenje.Sertifikat.Thumbprint, kontroler.GetX509Certificate(prodavnica, okruzenje.Ca.Root.Subject, okruzenje.Sertifikat.SerialNumber).Thumbprint);

        string potpisan = kontroler.GetSignedXmlString("<Faktura><Iznos>100</Iznos></Faktura>");
        string fajl = okruzenje.NoviFajl("faktura.xml", potpisan);

        // Both the controller and the library's verifier accept the signature; changing 100 to 900
        // in the signed content makes both reject it.
        Assert.True(kontroler.VerifyXmlFile(fajl));
        Assert.True(ProveriPrviPotpis(fajl));
        File.WriteAllText(fajl, potpisan.Replace("100", "900"));
        Assert.False(kontroler.VerifyXmlFile(fajl));
        Assert.False(ProveriPrviPotpis(fajl));

        // Of two certificates whose subjects match, the configured serial number picks the one that signs.
        X509Certificate2 drugi = okruzenje.Ca.IssueSigningCertificate("Test Potpisnik Drugi");
        using var prodavnice = new Stores().Add(StoreName.My, drugi);
        // Each run sets one certificate's serial number, and that certificate must be the one
        // embedded in the signed output.
        foreach (X509Certificate2 sertifikat in new[] { okruzenje.Sertifikat, drugi })
        {
            kontroler = new SigningUtilities.DigitalSignController(new SigningUtilities.DigitalSignControllerSetting
                { CertificateStoreLocation = "CurrentUser", CertificateSubject = "Test Potpisnik", CertificateSerialNumber = sertifikat.SerialNumber });
            Assert.Contains(Convert.ToBase64String(sertifikat.RawData), kontroler.GetSignedXmlString("<a/>"));
        }
    }

    [Fact]
    public void CAOk_MarksCertificatesWhoseRootIsNoTrustPoint()
    {
        var funkcije = new SigningFunctions();
        // Fills the allowed certificate list that the status lambda reads.
        okruzenje.IzabraniSertifikat(funkcije);
        var potpisivanje = new Potpisivanje(new FajlZaPotpisVerifikaciju(), new SigningParameters());
        // The lambda reads the fixture certificate's status from the static list on each call, so
        // it sees what the last CAOk call wrote.
        var status = () => ((PocetniParametri.SertifikatSaStatusom)PocetniParametri.SpisakDozvoljenihSertifikata
            .Single(a => ((PocetniParametri.SertifikatSaStatusom)a.Item).cert.Thumbprint == okruzenje.Sertifikat.Thumbprint).Item).StatusSertifikata.BrojStatusa;

        // With no trust points CAOk still returns true but marks the certificate BadCA; with the
        // fixture root as a trust point the status returns to OKToSign.
        Assert.True(potpisivanje.CAOk(new List<AllCollections>()));
        Assert.Equal(Statusi.enumStatusSertifikata.BadCA, status());

        var tacka = new SignaturePolicy.structCertificateTrustPoint { TrustPoint = okruzenje.Ca.Root };
        Assert.True(potpisivanje.CAOk(new List<AllCollections> { new AllCollections { Item = tacka, Key = "1" } }));
        Assert.Equal(Statusi.enumStatusSertifikata.OKToSign, status());
    }

    [Fact]
    public void SettingsFiles_AreReadAndWrittenInTheSupportFolder()
    {
        string[] serveri = null;
        string procitano = null;

        // SnimiConfig writes the language code "E", and ProcitajConfig must read the same code
        // back.
        Razno.SnimiConfig("E");

        Assert.True(Razno.ProcitajConfig(ref procitano));
        Assert.Equal("E", procitano);
        // The time server list is expected to hold a single host name.
        Assert.True(Razno.ProcitajSpisakTimeServera(ref serveri));
        Assert.Equal(new[] { "time-a.nist.gov" }, serveri);
    }
}
