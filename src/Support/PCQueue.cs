/*
 * A bounded producer/consumer queue with one worker thread. TryEnqueue adds without blocking and
 * refuses when the queue is full or stopped; the worker hands each item to onDequeued in order,
 * reporting a handler's exception through onException and going on with the next item. Stop
 * closes the queue but lets the items already in it run; Dispose closes it and drops them. Either
 * may be called from onDequeued, since the worker never waits for itself.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support;

public class PCQueue<T> : IDisposable
{
    // events
    public Action<string> onConsole;
    public Action<string, Exception> onException;
    public Action<T> onDequeued;

    // internal
    readonly string _name;
    readonly BlockingCollection<T> _items;
    readonly Thread _thread;
    /// <summary>
    /// Set by Dispose so the worker drains what is left without running it.
    /// </summary>
    volatile bool _dropping;

    public PCQueue(string name, ThreadPriority priority, int capacity)
    {
        _name = name;
        _items = new BlockingCollection<T>(new ConcurrentQueue<T>(), Math.Max(1, capacity));
        _thread = new Thread(Work) { IsBackground = true, Name = name, Priority = priority };
        _thread.Start();
    }

    /// <summary>False when the queue is full or has been stopped or disposed.</summary>
    public bool TryEnqueue(T item)
    {
        try { return _items.TryAdd(item); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Accepts no more items; those already queued still run. With wait, returns when the worker
    /// has finished them (at once when called from the worker itself).
    /// </summary>
    public void Stop(bool wait)
    {
        onConsole?.Invoke($"[PCQueue.Stop()] - [name={_name}] [wait={wait}]");
        _items.CompleteAdding();
        if (wait && !ReferenceEquals(_thread, Thread.CurrentThread)) { _thread.Join(); }
    }

    /// <summary>
    /// Accepts no more items and drops the queued ones; waits briefly for an item being run.
    /// </summary>
    public void Dispose()
    {
        onConsole?.Invoke($"[PCQueue.Dispose()] - [name={_name}]");
        _dropping = true;
        _items.CompleteAdding();
        if (!ReferenceEquals(_thread, Thread.CurrentThread)) { _thread.Join(2000); }
    }

    void Work()
    {
        foreach (T item in _items.GetConsumingEnumerable())
        {
            if (_dropping) { continue; }
            try { onDequeued?.Invoke(item); }
            catch (Exception ex) { onException?.Invoke($"[PCQueue.Work()] - [name={_name}]", ex); }
        }
    }
}
