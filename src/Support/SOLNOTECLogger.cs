/*
 * Hands logged messages to displayMessage in order on a background worker (a PCQueue), so that
 * callers never wait for the display. Messages logged before Start or after Stop are dropped;
 * Stop lets the messages already queued reach the display. Start after Stop starts again.
 */
using System.Threading;

namespace SOLNOTEC.Support;

public class SOLNOTECLogger
{
    // events
    /// <summary>
    /// Read for each message as it is shown, so it may be set after Start.
    /// </summary>
    public System.Action<string> displayMessage;

    // internal
    readonly object _semaphore = new object();
    PCQueue<string> _queue;

    public void Start()
    {
        lock (_semaphore)
        {
            if (_queue != null) { return; }
            _queue = new PCQueue<string>("SOLNOTECLogger", ThreadPriority.BelowNormal, 1000);
            _queue.onDequeued = m => displayMessage?.Invoke(m);
        }
    }

    public void Stop()
    {
        PCQueue<string> queue;
        lock (_semaphore) { queue = _queue; _queue = null; }
        queue?.Stop(false);
    }

    public void Log(string message)
    {
        lock (_semaphore) { _queue?.TryEnqueue(message); }
    }
}
