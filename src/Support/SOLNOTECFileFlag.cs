/*
 * A flag that is set while its file exists: <name>.<kind> in the folder named by the setting
 * DEBUG_FLAG_FOLDER (environment), else in the process's current directory; e.g. ("log", "0") is
 * 0.log. Start reports a flag that is already set, then looks again every second and reports each
 * change once through onChanged, one report at a time. Dispose stops the looking.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support;

public class SOLNOTECFileFlag : IDisposable
{
    // events
    public Action<bool> onChanged;
    public Action<string, Exception> onException;

    // internal
    readonly string _path;
    /// <summary>
    /// Serializes the checks; isSet is read without it, so onChanged may take other locks.
    /// </summary>
    readonly object _semaphore = new object();
    SOLNOTECTimer _timer;
    volatile bool _set;
    bool _disposed;

    public SOLNOTECFileFlag(string kind, string name)
    {
        string folder = Environment.GetEnvironmentVariable("DEBUG_FLAG_FOLDER");
        _path = Path.Combine(string.IsNullOrWhiteSpace(folder) ? Directory.GetCurrentDirectory() : folder.Trim(), name + "." + kind);
    }

    public bool isSet { get { return _set; } }

    public void Start()
    {
        lock (_semaphore)
        {
            if (_disposed || _timer != null) { return; }
            _timer = new SOLNOTECTimer(check, 1000, true, true);
            _timer.onException = (m, e) => onException?.Invoke(m, e);
        }
        check();
    }

    public void Dispose()
    {
        lock (_semaphore) { _disposed = true; }
        _timer?.Dispose();
    }

    void check()
    {
        lock (_semaphore)
        {
            bool now = File.Exists(_path);
            if (_disposed || now == _set) { return; }
            _set = now;
            try { onChanged?.Invoke(now); }
            catch (Exception ex) { onException?.Invoke("[SOLNOTECFileFlag] " + _path, ex); }
        }
    }
}
