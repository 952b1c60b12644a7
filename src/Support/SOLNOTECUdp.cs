/*
 * One IPv4 UDP socket that sends ASCII text datagrams and receives them on a background thread,
 * handing each one to onDataString with its sender. With bindPort the socket binds port itself
 * (a listener on a fixed port); otherwise it binds localPort, where 0 lets the system choose, and
 * port is only the default destination. Broadcast sending is always allowed; when the address is
 * a multicast group, Start joins it. Static helpers split an address setting into entries and
 * check an entry is an IPv4 address with an optional port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SOLNOTEC.Support;

public class SOLNOTECUdp : IDisposable
{
    // events
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<IPEndPoint, string> onDataString;

    /// <summary>
    /// Logs every received datagram through onConsole.
    /// </summary>
    public bool traceRx;
    /// <summary>
    /// Joins a multicast address on every IPv4 interface instead of the default one only.
    /// </summary>
    public bool multicastAllInterfaces;
    /// <summary>
    /// Port bound by Start; it starts as port with bindPort, else 0.
    /// </summary>
    public int localPort;

    public bool IsRunning => _running;

    // internal
    readonly IPEndPoint _remote;
    readonly bool _traceTx;
    readonly bool _multicastLoopback;
    readonly bool _reuseAddress;
    readonly object _semaphore = new object();
    Socket _socket;
    Thread _thread;
    volatile bool _running;

    static readonly Regex sAddress = new Regex(@"^(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?::(\d{1,5}))?$");

    /// <param name="address">Default destination, e.g. a broadcast address or a multicast group.</param>
    /// <param name="port">Default destination port, and the port bound when bindPort is true.</param>
    /// <param name="traceTx">Logs every datagram sent through onConsole.</param>
    /// <param name="multicastLoopback">Receives this host's own multicast datagrams.</param>
    /// <param name="reuseAddress">Lets other sockets bind the same port.</param>
    public SOLNOTECUdp(string address, int port, bool bindPort, bool traceTx, bool multicastLoopback, bool reuseAddress)
    {
        _remote = new IPEndPoint(IPAddress.Parse(address), port);
        localPort = bindPort ? port : 0;
        _traceTx = traceTx;
        _multicastLoopback = multicastLoopback;
        _reuseAddress = reuseAddress;
    }

    public void Dispose()
    {
        onConsole?.Invoke($"[SOLNOTECUdp.Dispose()] - [localPort={localPort}]");

        _running = false;
        Socket socket;
        lock (_semaphore) { socket = _socket; _socket = null; }
        // Closing unblocks the receive; the thread is not joined from its own handler.
        try { socket?.Close(); } catch { }
        Thread thread = _thread;
        if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread) && thread.IsAlive) { thread.Join(1500); }
    }

    /// <summary>Binds and starts the receive thread. No-op while running.</summary>
    public void Start()
    {
        Socket socket = null;
        try
        {
            if (_running) { return; }

            onConsole?.Invoke($"[SOLNOTECUdp.Start()] - [localPort={localPort}] [remote={_remote}]");

            socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            if (_reuseAddress) { socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true); }
            socket.EnableBroadcast = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, localPort));
            if (IsMulticast(_remote.Address))
            {
                socket.MulticastLoopback = _multicastLoopback;
                IEnumerable<IPAddress> local = multicastAllInterfaces ? InterfaceAddresses() : new[] { IPAddress.Any };
                foreach (IPAddress ip in local) { socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_remote.Address, ip)); }
            }
            localPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            lock (_semaphore) { _socket = socket; }
            _running = true;

            _thread = new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = $"SOLNOTECUdp:{localPort}" };
            _thread.Start();
        }
        catch (Exception ex)
        {
            _running = false;
            lock (_semaphore) { if (ReferenceEquals(_socket, socket)) { _socket = null; } }
            try { socket?.Close(); } catch { }
            onException?.Invoke("[SOLNOTECUdp.Start()]", ex);
        }
    }

    /// <summary>
    /// Sends text as ASCII to the endpoint, or to the constructor's address and port when it is
    /// null. Errors, including sending before Start or after Dispose, go to onException.
    /// </summary>
    public void Send(string text, IPEndPoint to)
    {
        try
        {
            Socket socket;
            lock (_semaphore) { socket = _socket; }
            if (socket == null) { throw new ObjectDisposedException(nameof(SOLNOTECUdp)); }
            to = to ?? _remote;
            if (_traceTx) { onConsole?.Invoke($"[SOLNOTECUdp.Send()] - [to={to}] [text={text}]"); }
            socket.SendTo(Encoding.ASCII.GetBytes(text ?? string.Empty), to);
        }
        catch (Exception ex)
        {
            onException?.Invoke("[SOLNOTECUdp.Send()]", ex);
        }
    }

    /// <summary>
    /// Splits on commas, semicolons and white space, trims and drops empty entries. An entry that
    /// is not an address (see isAddress) comes back as null, so callers can spot it.
    /// </summary>
    public static List<string> addressList(string text)
    {
        return (text ?? string.Empty).Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Select(s => isAddress(s) ? s : null).ToList();
    }

    /// <summary>
    /// True for a dotted IPv4 address, optionally followed by ":port" with port 1 to 65535.
    /// </summary>
    public static bool isAddress(string text)
    {
        Match m = sAddress.Match(text ?? string.Empty);
        if (!m.Success) { return false; }
        for (int i = 1; i <= 4; i++) { if (int.Parse(m.Groups[i].Value) > 255) { return false; } }
        if (!m.Groups[5].Success) { return true; }
        int port = int.Parse(m.Groups[5].Value);
        return port >= 1 && port <= 65535;
    }

    static bool IsMulticast(IPAddress ip) { byte b = ip.GetAddressBytes()[0]; return b >= 224 && b <= 239; }

    static IEnumerable<IPAddress> InterfaceAddresses()
    {
        return NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.SupportsMulticast)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList();
    }

    void ReceiveLoop(Socket socket)
    {
        byte[] buffer = new byte[65536];
        while (_running)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            int count;
            try
            {
                count = socket.ReceiveFrom(buffer, ref from);
            }
            catch (ObjectDisposedException) { break; }
            catch (SocketException ex)
            {
                if (!_running) { break; }
                // An earlier ICMP port-unreachable can surface as a reset on a later receive.
                if (ex.SocketErrorCode == SocketError.ConnectionReset) { continue; }
                onException?.Invoke("[SOLNOTECUdp.ReceiveLoop()]", ex);
                Thread.Sleep(250);
                continue;
            }

            // Handler exceptions are reported per datagram, and the loop keeps receiving.
            try
            {
                string text = Encoding.ASCII.GetString(buffer, 0, count);
                if (traceRx) { onConsole?.Invoke($"[SOLNOTECUdp.ReceiveLoop()] - RECV [from={from}] [text={text}]"); }
                onDataString?.Invoke((IPEndPoint)from, text);
            }
            catch (Exception ex)
            {
                onException?.Invoke("[SOLNOTECUdp.ReceiveLoop()]", ex);
            }
        }
    }
}
