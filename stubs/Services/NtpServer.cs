// Stand-in for a network time server: an NTP (RFC 5905) server on UDP 127.0.0.1:123 that answers
// each client request with the current UTC time in the transmit timestamp.
using System.Net;
using System.Net.Sockets;

namespace Stubs.Services;

public sealed class NtpServer : IDisposable
{
    private readonly UdpClient udp;

    public NtpServer(int port = 123)
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _ = Task.Run(Serve);
    }

    private async Task Serve()
    {
        while (true)
        {
            UdpReceiveResult request;
            try { request = await udp.ReceiveAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; }
            if (request.Buffer.Length < 48 || (request.Buffer[0] & 7) != 3)
                continue;
            var reply = new byte[48];
            reply[0] = (byte)((request.Buffer[0] & 0x38) | 4); // version of the request, mode 4 (server)
            reply[1] = 1; // stratum
            Array.Copy(request.Buffer, 40, reply, 24, 8); // originate = client's transmit
            var now = Timestamp(DateTime.UtcNow);
            Array.Copy(now, 0, reply, 16, 8); // reference
            Array.Copy(now, 0, reply, 32, 8); // receive
            Array.Copy(now, 0, reply, 40, 8); // transmit
            await udp.SendAsync(reply, reply.Length, request.RemoteEndPoint);
        }
    }

    private static byte[] Timestamp(DateTime utc)
    {
        var since1900 = utc - new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        ulong seconds = (ulong)since1900.Ticks / TimeSpan.TicksPerSecond;
        ulong fraction = ((ulong)since1900.Ticks % TimeSpan.TicksPerSecond << 32) / TimeSpan.TicksPerSecond;
        var bytes = new byte[8];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes, seconds << 32 | fraction);
        return bytes;
    }

    public void Dispose() => udp.Dispose();
}
