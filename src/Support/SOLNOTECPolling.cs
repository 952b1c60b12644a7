/*
 * Calls onTimedout every interval on its own background thread, one call at a time, the first one
 * interval after Start. Failed doubles the interval up to backoffMaximum (never below the started
 * interval) and Succeeded returns to the started interval; either one that changes the interval
 * restarts the wait. Each poller belongs to a scope, by default the ambient one at creation, and
 * release(scope) disposes every live poller of that scope. Dispose never waits for the thread, so
 * it is safe in onTimedout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SOLNOTEC.Support;

public class SOLNOTECPolling : IDisposable
{
    /// <summary>
    /// Scope given to pollers created from now on, e.g. the platform that owns them.
    /// </summary>
    public static object ambient;

    // events
    public Action onTimedout;
    public Action<string, Exception> onException;

    public object scope;
    /// <summary>
    /// Runs the thread below normal priority; read by Start.
    /// </summary>
    public bool lowPriority = true;
    /// <summary>
    /// Longest interval in seconds that Failed backs off to.
    /// </summary>
    public int backoffMaximum = 300;

    // internal
    static readonly List<SOLNOTECPolling> sLive = new List<SOLNOTECPolling>();
    readonly object _semaphore = new object();
    readonly AutoResetEvent _wake = new AutoResetEvent(false);
    Thread _thread;
    int _started;
    int _interval;
    bool _disposed;

    public SOLNOTECPolling()
    {
        scope = ambient;
        lock (sLive) { sLive.Add(this); }
    }

    /// <summary>
    /// Disposes every live poller whose scope is this object; null releases nothing.
    /// </summary>
    public static void release(object scope)
    {
        if (scope == null) { return; }
        List<SOLNOTECPolling> list;
        lock (sLive) { list = sLive.Where(p => ReferenceEquals(p.scope, scope)).ToList(); }
        foreach (SOLNOTECPolling p in list) { p.Dispose(); }
    }

    /// <summary>
    /// Polls every seconds seconds; zero or less polls nothing. A second Start sets a new interval.
    /// </summary>
    public void Start(int seconds)
    {
        lock (_semaphore)
        {
            if (_disposed || seconds <= 0) { return; }
            _started = _interval = seconds;
            if (_thread != null) { _wake.Set(); return; }
            _thread = new Thread(Run) { IsBackground = true, Name = "SOLNOTECPolling", Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
            _thread.Start();
        }
    }

    public void Failed() { Reschedule(i => Math.Min(i * 2, Math.Max(backoffMaximum, _started))); }

    public void Succeeded() { Reschedule(i => _started); }

    public void Dispose()
    {
        lock (_semaphore) { _disposed = true; }
        lock (sLive) { sLive.Remove(this); }
        _wake.Set();
    }

    void Reschedule(Func<int, int> next)
    {
        lock (_semaphore)
        {
            if (_disposed || _started == 0) { return; }
            int interval = next(_interval);
            if (interval == _interval) { return; }
            _interval = interval;
        }
        _wake.Set();
    }

    void Run()
    {
        while (true)
        {
            int wait;
            lock (_semaphore) { if (_disposed) { return; } wait = _interval; }
            // A wake means disposed or a new interval: the wait starts over.
            if (_wake.WaitOne(TimeSpan.FromSeconds(wait))) { continue; }
            lock (_semaphore) { if (_disposed) { return; } }
            try { onTimedout?.Invoke(); }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECPolling.onTimedout()]", ex); }
        }
    }
}
