/*
 * SOLNOTECBroadcast sends to 127.0.0.1 (never the broadcast address) and SOLNOTECBroadcastListener
 * receives on a free port.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests.Support;

[Collection(Ports.Name)]
public class BroadcastTests
{
    /// <summary>
    /// Each test instance gets its own port, one the operating system reported free when the
    /// instance was built.
    /// </summary>
    readonly int _port = Ports.FreeUdp();
    /// <summary>
    /// A blocking collection lets next() wait for a datagram with a timeout.
    /// </summary>
    readonly BlockingCollection<string> _received = new();
    readonly ConcurrentQueue<Exception> _errors = new();

    SOLNOTECBroadcastListener listen()
    {
        // onException is set before Start, so a failure to bind is captured rather than lost.
        var listener = new SOLNOTECBroadcastListener(_port) { onException = (_, e) => _errors.Enqueue(e) };
        listener.onMessageReceived = _received.Add;
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Returns null when nothing arrives within the wait, which tests use to prove silence.
    /// </summary>
    string next(int milliseconds = 3000) => _received.TryTake(out var message, milliseconds) ? message : null;

    [Fact]
    public void Send_ReachesListener()
    {
        using var listener = listen();
        // Both callbacks fire for one datagram, the plain one first, and the second also receives
        // the sender's address.
        listener.onMessageReceivedFrom = (endpoint, message) => _received.Add(endpoint.Address + " " + message);
        using var broadcast = new SOLNOTECBroadcast(_port);

        broadcast.Send("{\"msgType\":\"GetDeviceList\"}", IPAddress.Loopback);

        Assert.Equal("{\"msgType\":\"GetDeviceList\"}", next());
        Assert.Equal("127.0.0.1 {\"msgType\":\"GetDeviceList\"}", next());
        Assert.Empty(_errors);
    }

    [Theory]
    [InlineData("Größe", "Gr??e")]
    [InlineData(null, "")]
    public void Send_EncodesAscii(string message, string expected)
    {
        using var listener = listen();
        using var broadcast = new SOLNOTECBroadcast(_port);

        // Each non-ASCII character becomes '?', so 'ö' and 'ß' turn into two question marks; a
        // null message is sent as an empty datagram.
        broadcast.Send(message, IPAddress.Loopback);

        Assert.Equal(expected, next());
    }

    [Fact]
    public void Send_ReportsErrorsInsteadOfThrowing()
    {
        var errors = new List<Exception>();
        var broadcast = new SOLNOTECBroadcast(_port) { onException = (_, e) => errors.Add(e) };

        // None of these calls throws: a null address reports ArgumentNullException, the second
        // Dispose reports nothing, and sending after Dispose reports ObjectDisposedException.
        broadcast.Send("x", null);
        broadcast.Dispose();
        broadcast.Dispose();
        broadcast.Send("x", IPAddress.Loopback);

        Assert.Collection(errors, e => Assert.IsType<ArgumentNullException>(e), e => Assert.IsType<ObjectDisposedException>(e));
    }

    [Fact]
    public void Listener_HandlerFailureIsReportedAndReceivingGoesOn()
    {
        using var listener = listen();
        // Replacing the handler leaves the receive loop in place; the throw for "bad" must be
        // reported without ending it.
        listener.onMessageReceived = message =>
        {
            if (message == "bad") { throw new InvalidOperationException(message); }
            _received.Add(message);
        };
        using var broadcast = new SOLNOTECBroadcast(_port);

        broadcast.Send("bad", IPAddress.Loopback);
        broadcast.Send("good", IPAddress.Loopback);

        // "good" still arrives after the failure, exactly one error was reported, and the listener
        // is still running.
        Assert.Equal("good", next());
        Assert.IsType<InvalidOperationException>(Assert.Single(_errors));
        Assert.True(listener.IsRunning);
    }

    [Fact]
    public void Listener_StopEndsReceivingAndStartResumes()
    {
        using var listener = listen();
        using var broadcast = new SOLNOTECBroadcast(_port);

        broadcast.Send("before", IPAddress.Loopback);
        Assert.Equal("before", next());
        Thread.Sleep(50);

        listener.Stop();
        // Stopping a stopped listener is harmless.
        listener.Stop();
        Assert.False(listener.IsRunning);
        broadcast.Send("while stopped", IPAddress.Loopback);
        // Neither that datagram nor the wake-up of the closed socket reaches the handler.
        Assert.Null(next(300));

        listener.Start();
        // A second Start while running must not bind again, since a failed second bind would show
        // up in the error list.
        listener.Start();
        broadcast.Send("again", IPAddress.Loopback);
        Assert.Equal("again", next());
        Assert.Empty(_errors);
    }

    [Fact]
    public void Listener_StopFromHandlerDoesNotWaitForItself()
    {
        using var listener = listen();
        var stopped = new ManualResetEventSlim();
        // Stop is called on the thread delivering the message; if it waited for that thread to
        // finish, stopped would never be set within the second.
        listener.onMessageReceived = _ => { listener.Stop(); stopped.Set(); };
        using var broadcast = new SOLNOTECBroadcast(_port);

        broadcast.Send("stop", IPAddress.Loopback);

        Assert.True(stopped.Wait(1000));
        Assert.False(listener.IsRunning);
    }

    [Fact]
    public void Listener_FailedStartCanBeRetried()
    {
        // A socket bound without address reuse keeps the listener from binding the same port.
        var blocker = new UdpClient(new IPEndPoint(IPAddress.Any, _port));
        // The bind fails, so Start reports a SocketException through onException and leaves the
        // listener not running instead of throwing.
        using var listener = listen();
        Assert.False(listener.IsRunning);
        Assert.IsType<SocketException>(Assert.Single(_errors));

        blocker.Dispose();
        // The same instance binds once the port is free again.
        listener.Start();
        using var broadcast = new SOLNOTECBroadcast(_port);
        broadcast.Send("bound", IPAddress.Loopback);

        Assert.Equal("bound", next());
    }
}
