// Part of the stand-ins: starts an HTTP listener on a free 127.0.0.1 port for the TSA and the
// certification authority.
using System.Net;
using System.Net.Sockets;

namespace Stubs.Services;

internal static class LoopbackHttp
{
    /// <summary>Starts the listener on a free loopback port and returns its URL, "http://127.0.0.1:port/".</summary>
    internal static string Start(HttpListener listener)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string url = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(url);
        listener.Start();
        return url;
    }
}
