using Stubs.Services;
using Torvalix.Nordalio.ElektronskiPotpisStandardModul;
using Xunit;

public class NtpClientTests
{
    [Fact]
    public void GetNetworkTime_ReturnsLocalTimeOfTheServer()
    {
        using var server = new NtpServer();

        DateTime vreme = NtpClient.GetNetworkTime("127.0.0.1");

        Assert.InRange(vreme, DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(5));
    }
}
