/*
 * Tests that bind sockets or change process-wide state (environment, console) share this one
 * collection, so they never run alongside each other, and pick their ports here: ports the
 * operating system reports free on loopback at that moment.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace SOLNOTEC.Tests.Support;

[CollectionDefinition(Name, DisableParallelization = true)]
public class Ports
{
    public const string Name = "shared";

    public static int FreeTcp()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public static int FreeUdp()
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
    }
}
