/*
 * Sends ASCII text as UDP datagrams to the broadcast address, or to a given address, on the port
 * fixed at construction. One IPv4 socket with broadcasting enabled is created up front and reused.
 * Dispose detaches and closes it, after which Send reports ObjectDisposedException through
 * onException instead of throwing. Send never lets exceptions escape.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support;

/// <summary>
/// Sends UDP datagrams, e.g. to a SOLNOTECBroadcastListener.
/// </summary>
public class SOLNOTECBroadcast : IDisposable
{
    // events
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<string> onMessage;

    // internal
    int _port;
    /// <summary>
    /// Unbound until the first Send, when the operating system assigns a local port.
    /// </summary>
    UdpClient _udp;

    public SOLNOTECBroadcast(int port)
    {
        _port = port;

        _udp  = new UdpClient(AddressFamily.InterNetwork);
		_udp.EnableBroadcast = true;
    }
    
	public void Dispose()
    {
        onConsole?.Invoke("[SOLNOTECBroadcast.Dispose()]");
		// Clearing the field before closing makes any later Send fail fast. Closing errors are
		// ignored, so Dispose can be called repeatedly.
		var udp = _udp;
        _udp = null;
        try { udp?.Close(); } catch { }
    }

    /// <summary>
    /// Sends a UDP datagram to the IPv4 broadcast address, port specified in the constructor.
    /// </summary>
    public void Send(string message)
    {
        Send(message, IPAddress.Broadcast);
    }

    /// <summary>
    /// Sends a UDP datagram to the specified IP address, port specified in the constructor.
    /// </summary>
    /// <param name="broadcastAddress">e.g. IPAddress.Broadcast (IPv4 broadcast) or the specific subnet broadcast address.</param>
    public void Send(string message, IPAddress broadcastAddress)
    {
        try
        {
            var udp = _udp;
            if (udp == null) { throw new ObjectDisposedException(nameof(SOLNOTECBroadcast)); }
            if (broadcastAddress == null) { throw new ArgumentNullException(nameof(broadcastAddress)); }

            onConsole?.Invoke($"[SOLNOTECBroadcast.Send()] - [address={broadcastAddress}] [port={_port}] [message={message}]");

            // Null sends an empty datagram, and characters outside ASCII are encoded as '?'.
            var data = Encoding.ASCII.GetBytes(message ?? string.Empty);
            udp.Send(data, data.Length, new IPEndPoint(broadcastAddress, _port));

            onConsole?.Invoke($"[SOLNOTECBroadcast.Send()] - SENT - [address={broadcastAddress}] [port={_port}]");
        }
        catch (Exception ex)
        {
            onException?.Invoke("[SOLNOTECBroadcast.Send()]", ex);
        }
    }
}
