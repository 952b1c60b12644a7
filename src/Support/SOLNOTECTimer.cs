/*
 * Runs a callback once after a delay, or again and again with that period when repeat is set.
 * The delay is in seconds, or in milliseconds when the last constructor argument is true. The
 * timer starts on construction. A repeating timer is re-armed only after its callback returns, so
 * calls never overlap. Exceptions from the callback go to onException. Dispose stops any later
 * call and does not wait, so it is safe inside the callback.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support;

public class SOLNOTECTimer : IDisposable
{
    // events
    public Action<string, Exception> onException;

    // internal
    readonly Action _callback;
    readonly bool _repeat;
    readonly long _delay;
    readonly object _semaphore = new object();
    readonly Timer _timer;
    bool _disposed;

    public SOLNOTECTimer(Action callback, double time, bool repeat, bool milliseconds)
    {
        _callback = callback;
        _repeat = repeat;
        // A repeating timer waits at least 1 ms so it cannot spin.
        _delay = Math.Max(repeat ? 1 : 0, (long)Math.Round(milliseconds ? time : time * 1000.0));
        lock (_semaphore)
        {
            _timer = new Timer(Fire, null, Timeout.Infinite, Timeout.Infinite);
            _timer.Change(_delay, Timeout.Infinite);
        }
    }

    public void Dispose()
    {
        lock (_semaphore)
        {
            if (_disposed) { return; }
            _disposed = true;
            _timer.Dispose();
        }
    }

    void Fire(object state)
    {
        lock (_semaphore) { if (_disposed) { return; } }
        try { _callback?.Invoke(); }
        catch (Exception ex) { onException?.Invoke("[SOLNOTECTimer.Fire()]", ex); }
        lock (_semaphore)
        {
            if (_disposed || !_repeat) { return; }
            _timer.Change(_delay, Timeout.Infinite);
        }
    }
}
