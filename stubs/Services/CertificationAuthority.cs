// Stand-in for a certification authority: makes a self-signed root at run time, issues signing
// certificates under it, and on its own HTTP loopback URL (http://127.0.0.1:<free port>/) serves
// its CRL (GET /crl) and answers OCSP (POST /ocsp), both signed by the root.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace Stubs.Services;

public sealed class CertificationAuthority : IDisposable
{
    private readonly SecureRandom random = new SecureRandom();
    private readonly HttpListener listener = new HttpListener();
    private readonly AsymmetricCipherKeyPair rootKey;
    private readonly BcCertificate rootBc;
    private readonly ConcurrentDictionary<BigInteger, bool> issued = new();
    private readonly ConcurrentDictionary<BigInteger, (DateTime When, int Reason)> revoked = new();
    private int crlNumber;

    public string Url { get; }
    public X509Certificate2 Root { get; }

    public CertificationAuthority()
    {
        rootKey = NewKey();
        var name = new X509Name("O=Security tests, CN=Stand-in Root CA " + Guid.NewGuid().ToString("N")[..8]);
        var gen = Generator(name, name, rootKey.Public, DateTime.UtcNow.AddYears(10));
        gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
        gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
        gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(rootKey.Public));
        rootBc = gen.Generate(Signer());
        Root = X509CertificateLoader.LoadCertificate(rootBc.GetEncoded());

        Url = LoopbackHttp.Start(listener);
        _ = Task.Run(Serve);
    }

    /// <summary>
    /// A signing certificate (RSA 2048, sha256RSA, digitalSignature and nonRepudiation) with its
    /// private key, exportable, so it can go into CurrentUser\My. Its CRL distribution point and
    /// OCSP address are this authority's; pass another authority's Url as revocationUrl to point
    /// them there instead (a test of answers signed by a foreign key). signatureAlgorithm, such as
    /// "SHA384WithRSA", is the one the root signs the certificate with. serialHex, if given, is the
    /// serial number (hexadecimal) in place of a random one.
    /// </summary>
    public X509Certificate2 IssueSigningCertificate(string commonName, string revocationUrl = null, string signatureAlgorithm = "SHA256WithRSA", string serialHex = null)
    {
        string baseUrl = revocationUrl ?? Url;
        var key = NewKey();
        var gen = Generator(rootBc.SubjectDN, new X509Name("O=Security tests, CN=" + commonName), key.Public, DateTime.UtcNow.AddYears(1));
        if (serialHex != null)
            gen.SetSerialNumber(new BigInteger(serialHex, 16));
        gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(false));
        gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
        gen.AddExtension(X509Extensions.SubjectKeyIdentifier, false, X509ExtensionUtilities.CreateSubjectKeyIdentifier(key.Public));
        gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(rootBc));
        var crlName = new GeneralNames(new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "crl"));
        gen.AddExtension(X509Extensions.CrlDistributionPoints, false,
            new CrlDistPoint(new[] { new DistributionPoint(new DistributionPointName(crlName), null, null) }));
        gen.AddExtension(X509Extensions.AuthorityInfoAccess, false,
            new AuthorityInformationAccess(new AccessDescription(AccessDescription.IdADOcsp,
                new GeneralName(GeneralName.UniformResourceIdentifier, baseUrl + "ocsp"))));
        var bc = gen.Generate(new Asn1SignatureFactory(signatureAlgorithm, rootKey.Private));
        issued[bc.SerialNumber] = true;

        using var rsa = RSA.Create();
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)key.Private));
        using var publicOnly = X509CertificateLoader.LoadCertificate(bc.GetEncoded());
        using var withKey = publicOnly.CopyWithPrivateKey(rsa);
        return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
    }

    /// <summary>
    /// Puts the certificate's serial on the CRL and makes OCSP answer revoked, from whenUtc on,
    /// with an RFC 5280 reason code (0 unspecified, 1 keyCompromise, 4 superseded, ...).
    /// </summary>
    public void Revoke(X509Certificate2 cert, DateTime whenUtc, int reasonCode)
    {
        var when = whenUtc.Kind == DateTimeKind.Local ? whenUtc.ToUniversalTime() : DateTime.SpecifyKind(whenUtc, DateTimeKind.Utc);
        revoked[new BigInteger(cert.SerialNumber, 16)] = (when, reasonCode);
    }

    private X509V3CertificateGenerator Generator(X509Name issuer, X509Name subject, AsymmetricKeyParameter publicKey, DateTime notAfter)
    {
        var gen = new X509V3CertificateGenerator();
        // Positive, at most 16 bytes in DER (the library refuses serials longer than 18 bytes).
        gen.SetSerialNumber(new BigInteger(120, random).Add(BigInteger.One));
        gen.SetIssuerDN(issuer);
        gen.SetSubjectDN(subject);
        gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        gen.SetNotAfter(notAfter);
        gen.SetPublicKey(publicKey);
        return gen;
    }

    private static AsymmetricCipherKeyPair NewKey()
    {
        using var rsa = RSA.Create(2048); // the platform's generator, faster than BouncyCastle's
        return DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true));
    }

    private ISignatureFactory Signer() => new Asn1SignatureFactory("SHA256WithRSA", rootKey.Private);

    private byte[] Crl()
    {
        var now = DateTime.UtcNow;
        var gen = new X509V2CrlGenerator();
        gen.SetIssuerDN(rootBc.SubjectDN);
        gen.SetThisUpdate(now);
        gen.SetNextUpdate(now.AddHours(1));
        foreach (var entry in revoked)
            gen.AddCrlEntry(entry.Key, entry.Value.When, entry.Value.Reason);
        gen.AddExtension(X509Extensions.AuthorityKeyIdentifier, false, X509ExtensionUtilities.CreateAuthorityKeyIdentifier(rootBc));
        gen.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(Interlocked.Increment(ref crlNumber))));
        return gen.Generate(Signer()).GetEncoded();
    }

    // Answers by serial number: revoked if revoked here, good if issued here, unknown otherwise.
    private byte[] Ocsp(byte[] body)
    {
        OcspReq request;
        try { request = new OcspReq(body); }
        catch (Exception) { return new OCSPRespGenerator().Generate(OCSPRespGenerator.MalformedRequest, null).GetEncoded(); }
        var now = DateTime.UtcNow;
        var gen = new BasicOcspRespGenerator(new RespID(rootBc.SubjectDN));
        foreach (Req single in request.GetRequestList())
        {
            CertificateID id = single.GetCertID();
            CertificateStatus status = revoked.TryGetValue(id.SerialNumber, out var r)
                ? new RevokedStatus(r.When, r.Reason)
                : issued.ContainsKey(id.SerialNumber) ? CertificateStatus.Good : new UnknownStatus();
            gen.AddResponse(id, status, now, now.AddHours(1), null);
        }
        var basic = gen.Generate(Signer(), new[] { rootBc }, now);
        return new OCSPRespGenerator().Generate(OCSPRespGenerator.Successful, basic).GetEncoded();
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            try
            {
                var path = context.Request.Url.AbsolutePath;
                if (context.Request.HttpMethod == "GET" && path == "/crl")
                    Reply(context, "application/pkix-crl", Crl());
                else if (context.Request.HttpMethod == "POST" && path == "/ocsp")
                {
                    using var body = new MemoryStream();
                    await context.Request.InputStream.CopyToAsync(body);
                    Reply(context, "application/ocsp-response", Ocsp(body.ToArray()));
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                try { context.Response.Abort(); } catch (Exception) { }
            }
        }
    }

    private static void Reply(HttpListenerContext context, string contentType, byte[] data)
    {
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = data.Length;
        context.Response.OutputStream.Write(data, 0, data.Length);
        context.Response.Close();
    }

    /// <summary>Stops serving: OCSP and CRL requests then fail (connection refused).</summary>
    public void Dispose()
    {
        if (listener.IsListening)
            listener.Stop();
        listener.Close();
    }
}
