using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Xunit;

namespace Tests;

public class PdfTests : IClassFixture<Okruzenje>
{
    // A 1x1 PNG.
    private static readonly byte[] Slika = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
    private readonly Okruzenje okruzenje;

    public PdfTests(Okruzenje okruzenje)
    {
        this.okruzenje = okruzenje;
    }

    /// <summary>A two-page A4 PDF in the fixture's folder.</summary>
    private string NoviPdf(string ime)
    {
        string putanja = Path.Combine(okruzenje.Folder, ime);
        using (var izlaz = File.Create(putanja))
        {
            var dokument = new Document(PageSize.A4);
            PdfWriter.GetInstance(dokument, izlaz);
            dokument.Open();
            dokument.Add(new Paragraph("Strana 1"));
            dokument.NewPage();
            dokument.Add(new Paragraph("Strana 2"));
            dokument.Close();
        }
        return putanja;
    }

    private SigningResponse Potpisi(string izvor, string cilj, bool timestamp, bool vidljiv = false, int? strana = null, int? x = null, int? y = null)
    {
        var funkcije = new SigningFunctions();
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, izvor, timestamp);
        zahtev.SignatureFile = cilj;
        zahtev.IsPdfSignatureVisual = vidljiv;
        zahtev.SignatureFieldImage = Slika;
        zahtev.Page = strana;
        zahtev.XCoordinate = x;
        zahtev.YCoordinate = y;
        zahtev.Reason = "razlog";
        return funkcije.Sign(zahtev);
    }

    /// <summary>The signature in the named field, checked over its byte range and made with the fixture's certificate.</summary>
    private void Proveri(PdfReader citac, string polje)
    {
        PdfPkcs7 pkcs7 = citac.AcroFields.VerifySignature(polje);
        Assert.True(pkcs7.Verify());
        Assert.Equal(okruzenje.Sertifikat.RawData, pkcs7.SigningCertificate.GetEncoded());
    }

    /// <summary>The signed, then the empty signature fields' names.</summary>
    private static string[][] Polja(string pdf)
    {
        using var citac = new PdfReader(pdf);
        return new[] { citac.AcroFields.GetSignatureNames().ToArray(), citac.AcroFields.GetBlankSignatureNames().ToArray() };
    }

    [Theory]
    [InlineData(false, false, null, null, null)]
    [InlineData(true, false, null, null, null)]
    [InlineData(false, true, 1, 200, 300)]
    [InlineData(true, true, null, null, null)]
    public void Sign_Pdf_PotpisujeNevidljivoIVidljivoSaIBezVremenskogZiga(bool timestamp, bool vidljiv, int? strana, int? x, int? y)
    {
        string izvor = NoviPdf($"izvor{timestamp}{vidljiv}.pdf"), cilj = izvor.Replace("izvor", "potpisan");

        SigningResponse odgovor = Potpisi(izvor, cilj, timestamp, vidljiv, strana, x, y);

        Assert.True(odgovor.IsSigningSuccessful, odgovor.AdditionalInfo);
        using var citac = new PdfReader(cilj);
        string polje = Assert.Single(citac.AcroFields.GetSignatureNames());
        Assert.True(citac.AcroFields.SignatureCoversWholeDocument(polje));
        Proveri(citac, polje);
        Assert.Equal("razlog", citac.AcroFields.GetSignatureDictionary(polje).GetAsString(PdfName.Reason).ToUnicodeString());
        var cms = new SignedCms();
        cms.Decode(citac.AcroFields.GetSignatureDictionary(polje).GetAsString(PdfName.Contents).GetOriginalBytes());
        SignerInfo potpisnik = cms.SignerInfos[0];
        var zig = potpisnik.UnsignedAttributes.Cast<CryptographicAttributeObject>().SingleOrDefault(a => a.Oid.Value == "1.2.840.113549.1.9.16.2.14");
        Assert.Equal(timestamp, zig != null);
        if (timestamp)
        {
            Assert.True(Rfc3161TimestampToken.TryDecode(zig.Values[0].RawData, out Rfc3161TimestampToken token, out _));
            Assert.True(token.VerifySignatureForSignerInfo(potpisnik, out X509Certificate2 tsa));
            Assert.Equal("CN=Test TSA", tsa.Subject);
        }
        // A visible signature shows the caller's image.
        Assert.Equal(vidljiv, System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(cilj)).Contains("/Subtype/Image"));
        float[] mesto = citac.AcroFields.GetFieldPositions(polje);
        if (!vidljiv)
            Assert.Equal(0f, mesto[3] - mesto[1]);
        else if (strana != null)
            Assert.Equal(new float[] { strana.Value, x.Value, y.Value, x.Value + 100, y.Value + 50 }, mesto);
        else // last page, lower right corner of a Letter page
            Assert.Equal(new float[] { 2, 482, 80, 582, 130 }, mesto);
    }

    [Fact]
    public void Delete_Pdf_UklanjaPoslednjiPotpisAPrviOstajeValidan()
    {
        string izvor = NoviPdf("brisanje.pdf"), jednom = izvor.Replace(".pdf", "1.pdf"), dvaput = izvor.Replace(".pdf", "2.pdf");
        Assert.True(Potpisi(izvor, jednom, false).IsSigningSuccessful);
        Assert.True(Potpisi(jednom, dvaput, false, true, 1, 50, 50).IsSigningSuccessful);
        string[] potpisi = Polja(dvaput)[0];
        var funkcije = new SigningFunctions();
        SigningRequest zahtev = okruzenje.Zahtev(funkcije, dvaput, false);
        zahtev.Operation = "D";

        SigningResponse odgovor = funkcije.Delete(zahtev);

        Assert.True(odgovor.IsDeletingSuccessful, odgovor.ErrorDescription);
        Assert.Equal(new[] { new[] { potpisi[0] }, new[] { potpisi[1] } }, Polja(dvaput));
        using var citac = new PdfReader(dvaput);
        Proveri(citac, potpisi[0]);
    }

    [Fact]
    public void DeleteSignature_UklanjaPotpisADeleteSignatureWithFieldPrviIOstavljaPolje()
    {
        string jednom = Path.Combine(okruzenje.Folder, "bez1.pdf"), dvaput = Path.Combine(okruzenje.Folder, "bez2.pdf");
        Assert.True(Potpisi(NoviPdf("bez.pdf"), jednom, false, true, 1, 50, 50).IsSigningSuccessful);
        Assert.True(Potpisi(jednom, dvaput, false, true, 2, 50, 50).IsSigningSuccessful);
        string[] potpisi = Polja(dvaput)[0];
        var funkcije = new SigningFunctions();
        SigningRequest nema = okruzenje.Zahtev(funkcije, Path.Combine(okruzenje.Folder, "nema.txt"), false);

        // Each removal reports itself alone, and a later operation leaves an earlier response as it was.
        SigningResponse neuspeh = funkcije.Delete(nema);
        SigningResponse odgovor = funkcije.DeleteSignature(jednom);
        Assert.Equal((true, PocetniParametri.ExitCodeObrisao, null), (odgovor.IsDeletingSuccessful, odgovor.ExitCode, odgovor.ErrorDescription));
        Assert.False(funkcije.Delete(nema).IsDeletingSuccessful);
        Assert.True(funkcije.DeleteSignatureWithField(dvaput).IsDeletingSuccessful);
        Assert.Equal((false, true), (neuspeh.IsDeletingSuccessful, odgovor.IsDeletingSuccessful));

        Assert.Empty(Polja(jednom)[0]);
        Assert.Equal(new[] { new[] { potpisi[1] }, new[] { potpisi[0] } }, Polja(dvaput));
    }

    [Fact]
    public void PdfDevExpressSigning_CitaPotpiseDodajePoljeIKopiraBajtove()
    {
        var pades = new PdfDevExpressSigning();
        string izvor = NoviPdf("pomocne.pdf"), jednom = izvor.Replace(".pdf", "1.pdf"), dvaput = izvor.Replace(".pdf", "2.pdf");
        Assert.True(pades.signPdf(okruzenje.Sertifikat, "RS", "", "razlog", izvor, jednom));
        Assert.True(pades.signPdfContainsField(okruzenje.Sertifikat, "RS", "Kontakt", "razlog", jednom, dvaput, Slika, 1, 10, 10));

        Assert.Equal(new[] { "Test Potpisnik", "Kontakt" }, pades.getSignerName(dvaput));
        Assert.All(pades.getSigningTime(dvaput), t => Assert.InRange(t, DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1)));
        Assert.Equal(2, pades.getSigningTime(dvaput).Count);

        string saPoljem = izvor.Replace(".pdf", "polje.pdf");
        pades.createSignatureField(izvor, saPoljem);
        using (var citac = new PdfReader(saPoljem))
        {
            Assert.Equal(3, citac.NumberOfPages);
            Assert.Equal((612f, 792f), (citac.GetPageSize(3).Width, citac.GetPageSize(3).Height));
            Assert.Equal(new[] { "signature" }, citac.AcroFields.GetBlankSignatureNames());
            Assert.Equal(3f, citac.AcroFields.GetFieldPositions("signature")[0]);
        }

        byte[] bajtovi = File.ReadAllBytes(dvaput);
        Assert.Equal(bajtovi, pades.getFileAsByteArray(dvaput));
        string kopija = izvor.Replace(".pdf", "kopija.pdf");
        Assert.True(pades.saveSignedPdf(pades.getMemoryStream(dvaput), kopija));
        Assert.Equal(bajtovi, File.ReadAllBytes(kopija));
        // Reading the bytes leaves the file free to be written again.
        Assert.True(pades.deleteSignatureWithField(dvaput));
    }

    [Fact]
    public void SignPdfContainsFieldWithLTV_DodajeDssIVremenskiZigDokumenta()
    {
        var pades = new PdfDevExpressSigning();
        string izvor = NoviPdf("ltv.pdf"), cilj = izvor.Replace(".pdf", "-potpisan.pdf");

        Assert.True(pades.signPdfContainsFieldWithLTV(okruzenje.Sertifikat, "RS", "Kontakt", "razlog", izvor, cilj, Slika, okruzenje.Tsa.Url, 2, 100, 100));

        using var citac = new PdfReader(cilj);
        var potpisi = citac.AcroFields.GetSignatureNames();
        Assert.Equal(2, potpisi.Count);
        Proveri(citac, potpisi[0]);
        Assert.Equal(new float[] { 2, 100, 100, 200, 150 }, citac.AcroFields.GetFieldPositions(potpisi[0]));
        PdfDictionary zig = citac.AcroFields.GetSignatureDictionary(potpisi[1]);
        Assert.Equal("/ETSI.RFC3161", zig.GetAsName(PdfName.Subfilter).ToString());
        Assert.True(citac.AcroFields.SignatureCoversWholeDocument(potpisi[1]));
        byte[] fajl = File.ReadAllBytes(cilj);
        int[] opseg = zig.GetAsArray(PdfName.Byterange).ArrayList.Select(o => ((PdfNumber)o).IntValue).ToArray();
        Assert.True(Rfc3161TimestampToken.TryDecode(zig.GetAsString(PdfName.Contents).GetOriginalBytes(), out Rfc3161TimestampToken token, out _));
        Assert.True(token.VerifySignatureForData(fajl.AsSpan(opseg[0], opseg[1]).ToArray().Concat(fajl.AsSpan(opseg[2], opseg[3]).ToArray()).ToArray(), out X509Certificate2 tsa));
        Assert.Equal("CN=Test TSA", tsa.Subject);
        PdfDictionary dss = citac.Catalog.GetAsDict(new PdfName("DSS"));
        byte[][] Tokovi(string kljuc) => dss.GetAsArray(new PdfName(kljuc))?.ArrayList
            .Select(o => PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(o))).ToArray() ?? Array.Empty<byte[]>();
        Assert.Contains(okruzenje.Sertifikat.RawData, Tokovi("Certs"));
        Assert.Contains(okruzenje.Ca.Root.RawData, Tokovi("Certs"));
        Assert.NotEmpty(Tokovi("OCSPs").Concat(Tokovi("CRLs")));

        // When the signing step fails, here on a source that is gone, the earlier output is left as it was.
        File.Delete(izvor);
        Assert.False(pades.signPdfContainsFieldWithLTV(okruzenje.Sertifikat, "RS", "Kontakt", "razlog", izvor, cilj, Slika, okruzenje.Tsa.Url, 2, 100, 100));
        Assert.Equal(fajl, File.ReadAllBytes(cilj));
    }

    [Fact]
    public void XadesDevExpressSigning_PotpisujeOfficeDokument()
    {
        string izvor = Path.Combine(okruzenje.Folder, "dokument.docx"), cilj = izvor.Replace(".docx", "-potpisan.docx");
        using (var zip = ZipFile.Open(izvor, ZipArchiveMode.Create))
        {
            foreach (var (ime, sadrzaj) in new[] { ("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"/>"), ("word/document.xml", "<document>Ugovor</document>") })
                using (var pisac = new StreamWriter(zip.CreateEntry(ime).Open()))
                    pisac.Write(sadrzaj);
        }
        var potpisivac = new XadesDevExpressSigning();

        Assert.True(potpisivac.signFile(okruzenje.Sertifikat, izvor, cilj));

        using (var zip = ZipFile.OpenRead(cilj))
        {
            byte[] Sadrzaj(string ime)
            {
                using var ulaz = new MemoryStream();
                zip.GetEntry(ime).Open().CopyTo(ulaz);
                return ulaz.ToArray();
            }
            Assert.Equal("<document>Ugovor</document>", System.Text.Encoding.UTF8.GetString(Sadrzaj("word/document.xml")));
            Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
            var dokument = new XmlDocument { PreserveWhitespace = true };
            dokument.Load(new MemoryStream(Sadrzaj(Assert.Single(zip.Entries, e => e.FullName.StartsWith("_xmlsignatures/")).FullName)));
            var potpis = new SignedXml(dokument);
            potpis.LoadXml(dokument.DocumentElement);
            Assert.True(potpis.CheckSignature(okruzenje.Sertifikat, true));
            var upravljanje = new XmlNamespaceManager(dokument.NameTable);
            upravljanje.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            Assert.Equal(Convert.ToBase64String(SHA512.HashData(Sadrzaj("word/document.xml"))),
                dokument.SelectSingleNode("//ds:Reference[@URI='/word/document.xml']/ds:DigestValue", upravljanje).InnerText);
        }

        SigningFunctions.opResponse.AdditionalInfo = "";
        Assert.False(potpisivac.signFile(okruzenje.Sertifikat, izvor + ".nema", cilj));
        Assert.Contains("Greska u metodi signPdf", SigningFunctions.opResponse.AdditionalInfo);
    }
}
