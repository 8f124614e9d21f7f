using System.Net;
using System.Net.Sockets;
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

    [Fact]
    public void GetNetworkTime_GivesUpOnAServerThatDoesNotAnswer()
    {
        using var tihi = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        Task<DateTime> zahtev = Task.Run(() => NtpClient.GetNetworkTime((IPEndPoint)tihi.Client.LocalEndPoint));

        Assert.IsType<SocketException>(Assert.Throws<AggregateException>(() => zahtev.Wait(TimeSpan.FromSeconds(30))).InnerException);
    }
}
