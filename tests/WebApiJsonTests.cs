/*
 * Checks Newtonsoft.Json handling of the web API request and response types: their MemoryStream
 * properties are written as Base64 strings and read back into streams, and a JSON null for a
 * stream property is read as an empty stream.
 */
using Newtonsoft.Json;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Xunit;

public class WebApiJsonTests
{
    [Fact]
    public void RequestAndResponse_RoundTripStreamsAsByteArrays()
    {
        var zahtev = new WebApiSignRequest { SigningFileStream = new MemoryStream(new byte[] { 1, 2, 3 }), XmlContent = "<a/>", Page = 2 };
        var odgovor = new WebApiSignResponse { SignedFileStream = new MemoryStream(new byte[] { 4, 5 }) };

        string jsonZahteva = JsonConvert.SerializeObject(zahtev);
        var zahtev2 = JsonConvert.DeserializeObject<WebApiSignRequest>(jsonZahteva);
        var odgovor2 = JsonConvert.DeserializeObject<WebApiSignResponse>(JsonConvert.SerializeObject(odgovor));

        // Bytes 1, 2, 3 encode in Base64 as "AQID", so the stream is serialized as its contents.
        Assert.Contains("\"SigningFileStream\":\"AQID\"", jsonZahteva);
        Assert.Equal(new byte[] { 1, 2, 3 }, zahtev2.SigningFileStream.ToArray());
        Assert.Equal("<a/>", zahtev2.XmlContent);
        Assert.Equal(2, zahtev2.Page);
        Assert.Equal(new byte[] { 4, 5 }, odgovor2.SignedFileStream.ToArray());
    }

    [Fact]
    public void NullStream_ReadsAsEmptyStream()
    {
        var odgovor = JsonConvert.DeserializeObject<WebApiSignResponse>("{\"SignedFileStream\":null}");

        // Length 0 rather than a null property is the expected result of reading null.
        Assert.Equal(0, odgovor.SignedFileStream.Length);
    }
}
