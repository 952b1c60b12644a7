/*
 * Receives UDP datagrams on a fixed port and, on a background thread, hands each one decoded as
 * ASCII to onMessageReceived and then onMessageReceivedFrom. Start binds a shared-address socket
 * and launches ReceiveLoop with that socket. Stop clears _running, closes the socket so the
 * blocking Receive throws and the loop exits, then waits briefly for the thread. _semaphore guards
 * swapping the socket field between Start, Stop and error cleanup. Handlers run on the receive
 * thread, so a slow handler delays the next Receive.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support;

/// <summary>
/// Binds to a UDP port and fires onMessageReceived for every datagram received.
///
/// Lifecycle:
///   Start()   - binds the socket; begins receiving on a dedicated background thread.
///   Stop()    - closes the socket and terminates the receive thread cleanly.
///   Dispose() - calls Stop().
/// </summary>
public class SOLNOTECBroadcastListener : IDisposable
{
    // events
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<string> onMessageReceived;
    public Action<IPEndPoint, string> onMessageReceivedFrom;

    // internal
    int _port;
    readonly object _semaphore = new object();
    UdpClient _udp;
    Thread _thread;
    /// <summary>
    /// volatile so the receive thread sees Stop's false without locking.
    /// </summary>
    volatile bool _running;

    /// <summary>
    /// True whilst bound and listening.
    /// </summary>
    public bool IsRunning => _running;

    public SOLNOTECBroadcastListener(int port)
    {
        _port = port;
    }

    public void Dispose()
    {
        onConsole?.Invoke("[SOLNOTECBroadcastListener.Dispose()]");

        Stop();
    }

    /// <summary>Binds and starts the receive thread. No-op if already running.</summary>
    public void Start()
    {
        UdpClient udp = null;
        try
        {
            // Returns early while running. A failed Start leaves _running false, so Start can be
            // tried again.
            if (_running) { return; }

            onConsole?.Invoke($"[SOLNOTECBroadcastListener.Start()] - [port={_port}]");

            udp                           = new UdpClient(AddressFamily.InterNetwork);
            // Both options are set before Bind so other sockets can bind the same port alongside
            // this one.
            udp.ExclusiveAddressUse       = false;
			udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			
			udp.Client.Bind(new IPEndPoint(IPAddress.Any, _port));
            lock (_semaphore) { _udp = udp; }
            _running = true;

            // The loop gets the local socket rather than reading _udp, so Stop clearing the field
            // does not change the socket the loop is receiving on.
            _thread = new Thread(() => ReceiveLoop(udp))
            {
                IsBackground = true,
                Name = $"BroadcastListener:{_port}"
            };
            _thread.Start();
        }
        catch (Exception ex)
        {
            _running = false;
            // Clears the field only if it still holds this attempt's socket, leaving one stored by
            // another call alone.
            lock (_semaphore) { if (ReferenceEquals(_udp, udp)) { _udp = null; } }
            try { udp?.Close(); } catch { }
            onException?.Invoke("[SOLNOTECBroadcastListener.Start()]", ex);
        }
    }

    /// <summary>Signals the receive thread to stop, closes the socket, and waits for the thread to exit.</summary>
    public void Stop()
    {
        try
        {
            // Returns at once when already stopped with no socket held, so a repeated Stop or
            // Dispose is quiet.
            if (!_running && _udp == null) { return; }

            onConsole?.Invoke("[SOLNOTECBroadcastListener.Stop()]");

            // Cleared before closing so the loop treats the resulting exception as shutdown and
            // does not report it.
            _running = false;

            // Closing the socket unblocks the blocking Receive() call in the thread
            UdpClient udp;
            lock (_semaphore)
            {
                udp = _udp;
                _udp = null;
            }
            try { udp?.Close(); } catch { }

            Thread thread = _thread;
            _thread = null;
            // Joining is skipped when Stop runs on the receive thread itself, such as from a
            // message handler, since that thread cannot finish while it waits. Other callers wait
            // at most 1500 ms.
            if (thread != null && !ReferenceEquals(thread, Thread.CurrentThread) && thread.IsAlive)
            {
                if (!thread.Join(1500)) { onConsole?.Invoke("[SOLNOTECBroadcastListener.Stop()] - Receive thread did not exit in time."); }
            }
        }
        catch (Exception ex)
        {
			onException?.Invoke("[SOLNOTECBroadcastListener.Stop()]", ex);
        }
    }

    // receive loop
    void ReceiveLoop(UdpClient udp)
    {
        onConsole?.Invoke($"[SOLNOTECBroadcastListener.ReceiveLoop()] - [port={_port}]");

        try
        {
            while (_running)
            {
                var from = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;

                try
                {
                    data = udp.Receive(ref from);
                }
                catch (ObjectDisposedException) 
                { 
                    break; 
                }
                catch (SocketException ex)
                {
                    if (!_running) { break; }
                    // On Windows a UDP socket can report an earlier ICMP port-unreachable as
                    // ConnectionReset on a later receive. These are skipped without being
                    // reported.
                    if (ex.SocketErrorCode == SocketError.ConnectionReset) 
                    { 
                        continue; 
                    }
                    onException?.Invoke("[SOLNOTECBroadcastListener.ReceiveLoop()]", ex);
                    // Pauses after other socket errors so a persistent fault does not spin the
                    // loop.
                    Thread.Sleep(250);
                    continue;
                }
                // On Linux, Receive on the socket Stop closed returns an empty datagram instead of throwing.
                if (!_running) { break; }

                // Handler exceptions are reported per datagram, and the loop keeps receiving.
                try
                {
                    var message = Encoding.ASCII.GetString(data);

                    onConsole?.Invoke($"[SOLNOTECBroadcastListener.ReceiveLoop()] - RECV [message={message}] [from={from}]");

                    onMessageReceived?.Invoke(message);
                    onMessageReceivedFrom?.Invoke(from, message);
                }
                catch (Exception ex)
                {
                    onException?.Invoke("[SOLNOTECBroadcastListener.ReceiveLoop()]", ex);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors after Stop come from the closed socket and are not reported.
            if (_running)
            {
                onException?.Invoke("[SOLNOTECBroadcastListener.ReceiveLoop()]", ex);
            }
        }
        finally
        {
            onConsole?.Invoke($"[SOLNOTECBroadcastListener.ReceiveLoop()] - Exit [port={_port}]");
        }
    }
}
