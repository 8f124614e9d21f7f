using System.Security.Cryptography.X509Certificates;
using Stubs.Services;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Xunit;
using Status = Torvalix.Nordalio.ElektronskiPotpisStandardModul.CRLCheck.RevocationOverallStatus;

namespace Tests;

public class CRLCheckTests : IDisposable
{
    private readonly CertificationAuthority ca = new();
    private readonly Stores stores = new();

    public CRLCheckTests()
    {
        stores.Add(StoreName.Root, ca.Root);
    }

    public void Dispose()
    {
        stores.Dispose();
        ca.Dispose();
    }

    private static CRLCheck.DetailsOfRevokedCertificate[] BothWays(X509Certificate2 cert, DateTime time)
    {
        var check = new CRLCheck();
        return new[] { check.CertificateRevocationStatusOcspThenCrl(cert, time), check.CertificateRevocationStatusCrlOnly(cert, time) };
    }

    private static DateTime WholeSeconds(DateTime utc) => new(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);

    [Fact]
    public void GoodCertificateIsNotRevoked()
    {
        var cert = ca.IssueSigningCertificate("Good signer");
        Assert.All(BothWays(cert, DateTime.Now), r => Assert.Equal(Status.NotRevoked, r.OverallStatus));
    }

    [Fact]
    public void RevokedCertificateIsRevokedWithDateAndReason()
    {
        var cert = ca.IssueSigningCertificate("Revoked signer");
        var when = WholeSeconds(DateTime.UtcNow.AddMinutes(-10));
        ca.Revoke(cert, when, 1); // keyCompromise
        Assert.All(BothWays(cert, DateTime.Now), r =>
        {
            Assert.Equal(Status.Revoked, r.OverallStatus);
            Assert.Equal(when, r.revocationDateTime);
            Assert.Equal(DateTimeKind.Utc, r.revocationDateTime.Kind);
            Assert.Equal(1, r.revocationReasonCode);
        });
    }

    [Fact]
    public void RevokedAfterTheTimeIsNotRevoked()
    {
        var cert = ca.IssueSigningCertificate("Later revoked signer");
        ca.Revoke(cert, DateTime.UtcNow.AddMinutes(-10), 4); // superseded
        Assert.All(BothWays(cert, DateTime.Now.AddHours(-1)), r => Assert.Equal(Status.NotRevoked, r.OverallStatus));
    }

    [Fact]
    public void AnswersNotSignedByTheIssuerDoNotCount()
    {
        // Issued by ca (trusted), but its OCSP and CRL addresses are another authority's, which
        // signs with its own root and lists the certificate as revoked.
        using var other = new CertificationAuthority();
        var cert = ca.IssueSigningCertificate("Misdirected signer", other.Url);
        other.Revoke(cert, DateTime.UtcNow.AddMinutes(-10), 1);
        Assert.All(BothWays(cert, DateTime.Now), r => Assert.Equal(Status.Undetermined, r.OverallStatus));
    }

    [Fact]
    public void IssuerNotInTheStoresGivesUndetermined()
    {
        using var untrusted = new CertificationAuthority();
        var cert = untrusted.IssueSigningCertificate("Unknown issuer signer");
        Assert.All(BothWays(cert, DateTime.Now), r => Assert.Equal(Status.Undetermined, r.OverallStatus));
    }

    [Fact]
    public void StoppedAuthorityGivesUndetermined()
    {
        var cert = ca.IssueSigningCertificate("Offline signer");
        ca.Dispose();
        Assert.All(BothWays(cert, DateTime.Now), r => Assert.Equal(Status.Undetermined, r.OverallStatus));
    }
}
