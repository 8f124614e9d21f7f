/*
 * Exercises the time-stamp client: DigestUtils hashing of a stream, a file path and a byte array
 * against the framework's SHA-2 results, then a token requested from the local TsaServer and
 * parsed back from its encoding, then a refusal for SHA-1. Each test creates its own TsaServer and
 * disposes it when the test ends.
 */
using System.Security.Cryptography;
using Stubs.Services;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp;
using Xunit;
using Oid = Torvalix.Nordalio.ElektronskiPotpisStandardModul.TimeStamp.Oid;

public class TimeStampTests
{
    [Fact]
    public void DigestOfStreamFileAndBytesMatchesFramework()
    {
        byte[] data = new byte[10000];
        // A fixed seed gives the same 10,000 bytes on every run, so a failing digest comparison
        // can be reproduced.
        new Random(3161).NextBytes(data);
        string path = Path.GetTempFileName();
        try
        {
            // The same bytes are written to a temporary file so the path overload hashes exactly
            // what the stream and array overloads hash.
            File.WriteAllBytes(path, data);
            using (var stream = new MemoryStream(data))
                Assert.Equal(SHA256.HashData(data), DigestUtils.ComputeDigest(stream, Oid.SHA256));
            Assert.Equal(SHA512.HashData(data), DigestUtils.ComputeDigest(path, Oid.SHA512));
            Assert.Equal(SHA512.HashData(data), DigestUtils.ComputeDigest(data, Oid.SHA512));
            // A null algorithm identifier must raise CryptographicException.
            Assert.Throws<CryptographicException>(() => DigestUtils.ComputeDigest(data, null));
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void TokenFromStandInCarriesDigestTimeAndTsaAndReadsBack()
    {
        using var tsa = new TsaServer();
        byte[] digest = SHA512.HashData("signature value"u8.ToArray());
        var request = new Request(digest, Oid.SHA512, RandomNumberGenerator.GetBytes(8), null, true, 1);

        TimeStampToken token = TimeStampClient.RequestTimeStampToken(tsa.Url, request, null);

        Assert.Equal(digest, token.MessageImprint.HashedMessage);
        Assert.InRange(token.Time.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal("CN=Test TSA", token.TsaInformation.Name);

        // Rebuilding the token from its encoded bytes checks that imprint, time and TSA name come
        // back from the encoding, not only from the object the client returned.
        var readBack = new TimeStampToken(token.timeStampToken.GetEncoded());
        Assert.Equal(digest, readBack.MessageImprint.HashedMessage);
        Assert.Equal(token.Time, readBack.Time);
        Assert.Equal(token.TsaInformation.Name, readBack.TsaInformation.Name);
    }

    [Fact]
    public void RejectedAlgorithmThrows()
    {
        using var tsa = new TsaServer();
        var request = new Request(SHA1.HashData(new byte[] { 1, 2, 3 }), Oid.SHA1, null, null, false, 1);

        // The request names SHA-1, and the test expects the server's refusal to surface as a
        // TspException whose message contains "refused".
        var refusal = Assert.Throws<Org.BouncyCastle.Tsp.TspException>(() => TimeStampClient.RequestTimeStampToken(tsa.Url, request, null));
        Assert.Contains("refused", refusal.Message);
    }
}
