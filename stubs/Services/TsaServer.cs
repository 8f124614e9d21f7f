// Stand-in for a time-stamping authority: an RFC 3161 server over HTTP on a free 127.0.0.1 port.
// It makes its own RSA 2048 key and self-signed certificate (CN=Test TSA, extended key usage
// timeStamping, critical), grants requests for SHA-256 and SHA-512 imprints with a token signed
// at the current UTC time, and answers any other algorithm with a rejection (badAlg).
using System.Net;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

namespace Stubs.Services;

public sealed class TsaServer : IDisposable
{
    private const string PolicyOid = "1.2.3.4.1"; // the stand-in's own TSA policy

    private readonly HttpListener listener = new();
    private readonly TimeStampResponseGenerator responseGenerator;
    private long serial;

    public string Url { get; }

    public TsaServer()
    {
        var random = new SecureRandom();
        var keyGenerator = new RsaKeyPairGenerator();
        keyGenerator.Init(new KeyGenerationParameters(random, 2048));
        AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

        var name = new X509Name("CN=Test TSA");
        var certGenerator = new X509V3CertificateGenerator();
        certGenerator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
        certGenerator.SetIssuerDN(name);
        certGenerator.SetSubjectDN(name);
        certGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGenerator.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certGenerator.SetPublicKey(keys.Public);
        certGenerator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
        certGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        X509Certificate certificate = certGenerator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

        var tokenGenerator = new TimeStampTokenGenerator(keys.Private, certificate, TspAlgorithms.Sha256, PolicyOid);
        tokenGenerator.SetCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
        tokenGenerator.SetTsa(new GeneralName(name));
        responseGenerator = new TimeStampResponseGenerator(tokenGenerator, new[] { TspAlgorithms.Sha256, TspAlgorithms.Sha512 });

        Url = LoopbackHttp.Start(listener);
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            try
            {
                if (context.Request.HttpMethod != "POST")
                {
                    context.Response.StatusCode = 405;
                    continue;
                }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                byte[] reply = Answer(body.ToArray());
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.ContentLength64 = reply.Length;
                await context.Response.OutputStream.WriteAsync(reply);
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private byte[] Answer(byte[] encodedRequest)
    {
        TimeStampRequest request;
        try { request = new TimeStampRequest(encodedRequest); }
        catch (Exception)
        {
            return responseGenerator.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, "not a TimeStampReq").GetEncoded();
        }
        // Generate turns a request it cannot grant (e.g. an algorithm not accepted) into a rejection.
        // Requests are served one at a time, so the serial needs no lock.
        return responseGenerator.Generate(request, BigInteger.ValueOf(++serial), DateTime.UtcNow).GetEncoded();
    }

    public void Dispose() => listener.Close();
}
