using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Torvalix.Nordalio.ElektronskiPotpisStandardModul
{
    public static class NtpClient
    {
        /// <summary>
        /// Asks a fixed public time server, so it needs DNS and outbound UDP access; without them
        /// the call throws.
        /// </summary>
        public static DateTime GetNetworkTime()
        {
            return GetNetworkTime("time-a.nist.gov");
        }

        public static DateTime GetNetworkTime(string ntpServer)
        {
            // Uses only the first resolved IPv4 address, as the socket below is IPv4.
            IPAddress[] addresses = Dns.GetHostEntry(ntpServer).AddressList.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (addresses == null || addresses.Length == 0)
                throw new ArgumentException("Could not resolve ip address from '" + ntpServer + "'.", "ntpServer");
            return GetNetworkTime(new IPEndPoint(addresses[0], 123));
        }

        /// <summary>
        /// Sends one NTP request over UDP port 123 and converts the server's transmit timestamp to
        /// local time. Receive gives up after 10 s with a SocketException, longer than the 5 s the
        /// signing code waits for each attempt before it tries again.
        /// </summary>
        public static DateTime GetNetworkTime(IPEndPoint ep)
        {
            using Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveTimeout = 10000;
            socket.Connect(ep);
            byte[] ntpData = new byte[48];
            // 0x1B is the first NTP header byte: leap indicator 0, version 3, mode 3 (client). The
            // other 47 bytes stay 0.
            ntpData[0] = 0x1B;
            for (int i = 1; i < 48; i++)
                ntpData[i] = 0;
            socket.Send(ntpData);
            socket.Receive(ntpData);
            // Bytes 40 to 47 of the reply hold the transmit timestamp: 32 bits of seconds since
            // 1900, then 32 bits of fraction, both big-endian.
            const byte serverReplyTime = 40;
            ulong intpart = 0;
            ulong fractpart = 0;
            for (int i = 0; i <= 3; i++)
                intpart = 256 * intpart + ntpData[serverReplyTime + i];
            for (int i = 4; i <= 7; i++)
                fractpart = 256 * fractpart + ntpData[serverReplyTime + i];
            // The fraction is in units of 2^32 per second. For example, a fraction of 0x80000000
            // gives 0x80000000 * 1000 / 2^32 = 500 ms, which is added to seconds * 1000.
            ulong milliseconds = (intpart * 1000 + (fractpart * 1000) / 0x100000000L);
            socket.Close();
            TimeSpan timeSpan = TimeSpan.FromTicks((long)milliseconds * TimeSpan.TicksPerMillisecond);
            DateTime dateTime = new DateTime(1900, 1, 1);
            dateTime += timeSpan;

            // The NTP time is UTC. Adding the local UTC offset makes the returned value local
            // time.
            TimeSpan offsetAmount = TimeZoneInfo.Local.GetUtcOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc));
            DateTime networkDateTime = (dateTime + offsetAmount);
            return networkDateTime;
        }
    }
}
