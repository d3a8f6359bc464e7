using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace RalroNia.Tests;

/// <summary>The stand-in server of stubs/WxServer, on a free loopback port.</summary>
public sealed class StandInFixture : IDisposable
{
    public const string AppId = "wx0000000000000001";
    public const string Serial = "5157F09EFDC096DE15EBE81A47057A7232F1B8E1";
    readonly WebApplication app = WxServer.StandIn.Start("--Port=0");

    /// <summary>
    /// The server is started with --Port=0, so the port it actually took is read from its first
    /// bound URL.
    /// </summary>
    public string Host => "localhost:" + new Uri(app.Urls.First()).Port;

    /// <summary>A loopback host where nothing listens.</summary>
    public static string DeadHost()
    {
        // Binding to port 0 lets the system pick a free port, which is then released, so normally
        // nothing listens there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return "localhost:" + port;
    }

    public void Dispose() => app.DisposeAsync().AsTask().Wait();
}
