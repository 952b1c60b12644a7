/*
 * Keeps a driver re-linking until it is told its link works, and runs per-key links on a
 * background queue. linkAgain builds one SOLNOTECPolling whose timeout runs _tryLink with the
 * generation number captured at that call. linkDone, Dispose and a change of key each bump that
 * generation, so callbacks scheduled earlier find a mismatch and do nothing. linkInBackground
 * enqueues (key, link) pairs on a PCQueue that is built on first use, and _linkDequeued runs only
 * the pair whose key is still the latest. All mutable state is guarded by _sync, and the link
 * actions themselves always run outside that lock.
 */
using System;
using System.Threading;


namespace SOLNOTEC.SDK {
    using Support;

    /// <summary>
    /// When something goes wrong, defensively retry linking over and over.
    /// 
    /// You can create one, hook it up to your driver -- with callbacks to do the linking --
    /// and call linkAgain() when something went wrong, and link was already done.
    /// 
    /// When you call linkAgain, we start retrying, backing off between attempts, until linkDone is called.
    /// 
    /// </summary>
    public class CPLLCSDKLinker : IDisposable {
        readonly     object                                                     _scope;
        readonly     string                                                     _host;
        readonly     string                                                     _module;
        /// <summary>
        /// Guards every field below. Polling and queue are detached under this lock and disposed
        /// only after it is released.
        /// </summary>
        readonly     object                                                     _sync          = new object();
        private      SOLNOTECPolling                                               _linkPolling;
        /// <summary>
        /// Generation number, bumped by _invalidate and by a key change. A link callback that
        /// captured an older value is stale.
        /// </summary>
        private      int                                                        _retryCounter;
        /// <summary>
        /// Thread currently running a link action, or null. Together with _retryThreadCounter it
        /// lets the entry points notice a call made from inside a link after the generation moved
        /// on.
        /// </summary>
        private      Thread                                                     _retryThread;
        private      int                                                        _retryThreadCounter;
        /// <summary>
        /// Set only by Dispose and never cleared, so every entry point returns early afterwards.
        /// </summary>
        private      volatile        bool                                       _deactivated;
        /// <summary>
        /// Volatile so linkedKey can be read without taking _sync.
        /// </summary>
        private      volatile        string                                     _linkedKey;
        private      PCQueue<Tuple<string, Action>>                             _linkQueue;
        /// <summary>
        /// Factory for the log sink, asked again for each message. A null factory or a null sink
        /// silences logging.
        /// </summary>
        public       Func<Action<string>>                                       console;
        public       Action<string, Exception>                                  onException;
        public CPLLCSDKLinker(object scope, string host, string module) {
            _scope           = scope;
            _host            = host;
            _module          = module;
        }

        private Action<string> _console() => console?.Invoke();

        /// <summary>
        /// The key most recently passed to linkInBackground.
        /// </summary>
        public string linkedKey      => _linkedKey;

        /// <summary>
        /// True while there's a linkAgain in the works. False once linkDone is called.
        /// </summary>
        public bool isRetrying {
            get {
                // Retrying simply means a polling object exists. linkInBackground with a new key
                // also clears it, so this reports false afterwards even without linkDone.
                lock (_sync)
                    return _linkPolling != null;
            }
        }

        /// <summary>
        /// Release all resources and give up on re-linking. No new relink will occur after this.
        /// </summary>
        public void Dispose() {
            _console()?.Invoke(_host + ": Disposed.");
            // true marks the linker deactivated and also stops the link queue, which linkDone
            // leaves running.
            _invalidate(true);
        }

        /// <summary>
        /// Forget about any existing link, and do a logically disconnect/connected to get a new link,
        /// hopefully with corrected device.
        /// </summary>
        /// <param name="link">Action to run to re-insert the component, to attempt a link</param>
        public void linkAgain(Action link) {

            _console()?.Invoke(_host + ": linkAgain");

            lock (_sync) {
                if (_deactivated)
                    return;

                // Ignored only when this thread is inside a link whose generation changed while it
                // ran, e.g. another thread called linkDone meanwhile. If the link itself called
                // linkDone, _invalidate synced the counters and the call goes through.
                if (_retryThread == Thread.CurrentThread && _retryThreadCounter != _retryCounter) {
                    _console()?.Invoke(_host + ": linkAgain: Already in a relink, ignoring re-entrance");
                    return;
                }

                int retryCaptureId  = _retryCounter;
                // An existing polling is reused, so repeated linkAgain calls share one poller
                // instead of starting another.
                bool freshPolling   = _linkPolling == null;

                if (freshPolling) {
                    _linkPolling                   = new SOLNOTECPolling();
                    _linkPolling.scope             = _scope;
                    _linkPolling.onException       = onException;
                    _linkPolling.backoffMaximum    = POLLING_MAX;
                }

                // Replaced on every call, so a timeout runs the most recent link action with the
                // most recent generation.
                _linkPolling.onTimedout            = () => _tryLink(link, retryCaptureId); 

                // Started only once per polling, while Failed is called on every linkAgain,
                // including the first.
                if (freshPolling)
                    _linkPolling.Start(POLLING_INITIAL);

                _linkPolling.Failed();
            }
        }

        /// <summary>
        /// 15*60 is 900, fifteen times the initial value. Both are handed straight to
        /// SOLNOTECPolling.
        /// </summary>
        const int    POLLING_MAX        = 15*60;
        const int    POLLING_INITIAL    = 60;

        private void _tryLink(Action link, int retryId) {
            _console()?.Invoke(String.Format("{0}: attemptLink: {1}", _host, retryId));
            lock (_sync) {
                // A callback from before the latest linkDone, Dispose or key change sees a
                // different counter and returns without linking.
                if (_deactivated || retryId != _retryCounter)
                    return;

                _retryThread        = Thread.CurrentThread;
                _retryThreadCounter = retryId;
            }
            // The link runs outside _sync, so threads calling linkDone or linkAgain are not
            // blocked by it. The finally clears _retryThread, while it is still this thread's, even
            // when link throws.
            try {
                link?.Invoke();
            } finally {
                lock (_sync)
                    if (_retryThread == Thread.CurrentThread)
                        _retryThread    = null;
            }
        }

        /// <summary>
        /// This driver is happy with its link.
        /// </summary>
        public void linkDone() {
            _console()?.Invoke(_host + ": linkDone");
            _invalidate(false);
        }

        private void _invalidate(bool isDispose) {
            _console()?.Invoke(String.Format("{0} invalidate: isDispose={1}", _host, isDispose));
            SOLNOTECPolling   linkPolling      = null;
            PCQueue<Tuple<string, Action>>  linkQueue = null;
            lock (_sync) {
                if (isDispose)
                    _deactivated = true;

                // Incrementing invalidates every captured retryId, so timeouts already scheduled
                // become no-ops.
                _retryCounter++;

                // When linkDone is called from inside the running link, keeping this thread's
                // counter current lets that same link still call linkAgain.
                if (_retryThread == Thread.CurrentThread)
                    _retryThreadCounter     = _retryCounter;

                linkPolling = _linkPolling;
                _linkPolling        = null;

                if (isDispose) {
                    linkQueue       = _linkQueue;
                    _linkQueue      = null;
                }
            }
            // Disposed and stopped after the lock is released, so their shutdown never runs while
            // _sync is held.
            linkPolling?.Dispose();
            linkQueue?.Stop(false);
        }

        /// <summary>
        /// After configuration done, get linked on a background queue. You don't need linkDone in subsequent cases. Repeat
        /// calls to this method with the same key do not cancel pending retries.
        /// </summary>
        /// <param name="key">Identifies the configuration the link is made for.</param>
        /// <param name="link">Action to run to attempt a link.</param>
        public void linkInBackground(string key, Action link) {
            _console()?.Invoke(_host + ": linkInBackground " + key);

            SOLNOTECPolling linkPolling = null;
            lock (_sync) {
                if (_deactivated)
                    return;

                if (_retryThread == Thread.CurrentThread && _retryThreadCounter != _retryCounter) {
                    _console()?.Invoke(_host + ": linkInBackground " + key + ": Already in a relink, ignoring re-entrance");
                    return;
                }

                // A new key abandons the current retry cycle: the generation is bumped and the
                // polling dropped. The same key keeps pending retries.
                if (key != _linkedKey) {
                    _retryCounter++;

                    if (_retryThread == Thread.CurrentThread)
                        _retryThreadCounter = _retryCounter;

                    linkPolling     = _linkPolling;
                    _linkPolling    = null;
                }

                _linkedKey          = key;

                if (_linkQueue == null) {
                    // The ambient scope is switched to _scope only while the queue is built, and
                    // the finally restores it even if construction throws.
                    var ambient = SOLNOTECPolling.ambient;
                    try {
                        SOLNOTECPolling.ambient    = _scope;
                        _linkQueue              = new PCQueue<Tuple<string, Action>>(_module + " Link Queue", ThreadPriority.Normal, 100);
                        _linkQueue.onDequeued   = _linkDequeued;
                        _linkQueue.onException  = onException;
                    } finally {
                        SOLNOTECPolling.ambient    = ambient;
                    }
                }

                // A refused item is only logged; nothing retries it.
                if (!_linkQueue.TryEnqueue(Tuple.Create(key, link)))
                    _console()?.Invoke(_host + ": linkInBackground " + key + ": Link queue is not accepting new links.");
            }
            linkPolling?.Dispose();
        }
        private void _linkDequeued(string key, Action link) {
            _console()?.Invoke(_host + ": link" + key);
            lock (_sync) {
                // Only the latest key runs. After linkInBackground("A") then ("B"), the queued A
                // item finds _linkedKey is "B" and is skipped, while B runs.
                if (_deactivated || key != _linkedKey) {
                    _console()?.Invoke(_host + ": link" + key + ": Key has changed since scheduling: " + _linkedKey);
                    return;
                }

                _retryThread        = Thread.CurrentThread;
                // Takes the current generation rather than one captured at enqueue time, because
                // queued items are filtered by key instead.
                _retryThreadCounter = _retryCounter;
            }
            try {
                link?.Invoke();
            } finally {
                // Cleared only if still this thread, so a record set meanwhile by another link
                // thread is left intact.
                lock (_sync)
                    if (_retryThread == Thread.CurrentThread)
                        _retryThread = null;
            }
        }
        /// <summary>
        /// Adapter matching the queue's single-item onDequeued callback.
        /// </summary>
        private void _linkDequeued(Tuple<string, Action> item) {
            _linkDequeued(item.Item1, item.Item2);
        }
    }

}
