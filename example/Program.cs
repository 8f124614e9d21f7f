// A caller's part: starts the stand-ins, has the authority put a signing certificate in the user's store,
// loads the messages, lists the certificates, signs the file named on the command line (PAdES for .pdf,
// XAdES otherwise) and prints the response. What it put into the store it removes again.
using System.Security.Cryptography.X509Certificates;
using Stubs.Services;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;

if (args.Length != 1)
{
    Console.WriteLine("usage: dotnet run --project example -- <file to sign>");
    return 1;
}
string fajl = Path.GetFullPath(args[0]);
// The extension decides the format as well as the output name: .pdf in any letter case gets PAdES,
// every other file gets XAdES.
bool pdf = fajl.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);

using var ntp = new NtpServer();
using var tsa = new TsaServer();
using var ca = new CertificationAuthority();
X509Certificate2 sertifikat = ca.IssueSigningCertificate("Primer Potpisnik");
using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
root.Open(OpenFlags.ReadWrite);
my.Open(OpenFlags.ReadWrite);
// The root goes into the user's Root store so the signing certificate chains to a trusted root,
// and so CRLCheck can find the issuer there.
root.Add(ca.Root);
my.Add(sertifikat);
try
{
    PocetniParametri.ProcitajNizPoruka("E");
    var funkcije = new SigningFunctions();
    funkcije.PopuniListuSertifikata();
    foreach (PocetniParametri.SertifikatSaStatusom s in SigningFunctions.SpisakDozvoljenihSertifikata)
    {
        Console.WriteLine("Certificate: " + funkcije.GetIssuedToByCertificate(s.cert) + ", issued by " + funkcije.GetIssuedByByCertifiacte(s.cert)
            + ", valid " + funkcije.GetNotBeforeByCertificate(s.cert) + " - " + funkcije.GetNotAfterByCertificate(s.cert) + ", " + s.StatusSertifikata.BrojStatusa);
    }

    var zahtev = new SigningRequest
    {
        SigningFile = fajl,
        SignatureFile = pdf ? Path.ChangeExtension(fajl, ".signed.pdf") : fajl + ".xml",
        FirstSignature = !File.Exists(fajl + ".xml"),
        Operation = "E",
        Language = "E",
        Reason = "Example",
        TimeServers = "127.0.0.1",
        IncludeTimestamp = true,
        TimeStampServers = tsa.Url,
        SelectedCertificate = SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == sertifikat.Thumbprint),
    };
    SigningResponse odgovor = funkcije.Sign(zahtev);

    Console.WriteLine("SigningStatus: " + odgovor.SigningStatus);
    Console.WriteLine("IsSigningSuccessful: " + odgovor.IsSigningSuccessful);
    Console.WriteLine("ExitCode: " + odgovor.ExitCode);
    Console.WriteLine("ErrorCode: " + odgovor.ErrorCode);
    Console.WriteLine("ErrorDescription: " + odgovor.ErrorDescription);
    Console.WriteLine("AdditionalInfo: " + odgovor.AdditionalInfo);
    Console.WriteLine("Signature file: " + zahtev.SignatureFile);
    return odgovor.IsSigningSuccessful ? 0 : 2;
}
finally
{
    // This runs on every exit, including an exception, so the store entries are removed before the
    // using blocks dispose the stores.
    my.Remove(sertifikat);
    root.Remove(ca.Root);
}
