using System.Security.Cryptography.X509Certificates;
using Stubs.Services;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;

namespace Tests;

/// <summary>
/// What a caller's machine has: the time server, the TSA and the certification authority running,
/// the authority's root trusted and a signing certificate with its key in the user's store, and
/// the messages loaded. Tests take the certificate from the list the library builds.
/// </summary>
public sealed class Okruzenje : IDisposable
{
    public readonly NtpServer Ntp = new NtpServer();
    public readonly TsaServer Tsa = new TsaServer();
    public readonly CertificationAuthority Ca = new CertificationAuthority();
    public readonly Stores Stores = new Stores();
    public readonly X509Certificate2 Sertifikat;
    public readonly string Folder = Directory.CreateTempSubdirectory().FullName;

    public Okruzenje()
    {
        Sertifikat = Ca.IssueSigningCertificate("Test Potpisnik");
        Stores.Add(StoreName.Root, Ca.Root).Add(StoreName.My, Sertifikat);
        PocetniParametri.ProcitajNizPoruka("E");
    }

    /// <summary>The list entry for this environment's certificate, after PopuniListuSertifikata.</summary>
    public PocetniParametri.SertifikatSaStatusom IzabraniSertifikat(SigningFunctions funkcije)
    {
        funkcije.PopuniListuSertifikata();
        return SigningFunctions.SpisakDozvoljenihSertifikata.Single(s => s.cert.Thumbprint == Sertifikat.Thumbprint);
    }

    public string NoviFajl(string ime, string sadrzaj)
    {
        string putanja = Path.Combine(Folder, ime);
        File.WriteAllText(putanja, sadrzaj);
        return putanja;
    }

    public SigningRequest Zahtev(SigningFunctions funkcije, string fajl, bool timestamp) => new SigningRequest
    {
        SigningFile = fajl,
        SignatureFile = fajl + ".xml",
        FirstSignature = !File.Exists(fajl + ".xml"),
        Operation = "E",
        Language = "E",
        TimeServers = "127.0.0.1",
        IncludeTimestamp = timestamp,
        TimeStampServers = Tsa.Url,
        SelectedCertificate = IzabraniSertifikat(funkcije),
    };

    public void Dispose()
    {
        Stores.Dispose();
        Ca.Dispose();
        Tsa.Dispose();
        Ntp.Dispose();
        // Verifying an earlier signature changes into the signed file's folder and, where it fails, stays there.
        Environment.CurrentDirectory = AppContext.BaseDirectory;
        Directory.Delete(Folder, true);
    }
}
