/*
 * Finds blind bridges by broadcasting a device-list request and also sending it to each configured
 * address. It registers each motor behind a bridge as one or two MotionBlind objects, then relays
 * commands and status between those blinds and the bridges over UDP. Everything goes out through
 * one sender socket. Replies and unsolicited pushes arrive on a second listener socket and both
 * reach OnData, which completes the single outstanding request and dispatches device lists,
 * heartbeats and status reports. Link must run first, because it creates the work queue, the
 * sockets, a liveness-and-rescan poller and a status poller. Bridge and blind dictionaries are
 * shared behind _lock, while separate locks keep Link, requests and registration to one at a time.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class SOLNOTECMotionBlinds : IDisposable
    {
        #region Constants

        public const int cScanMs = 3000;
        public const int cReplyMs = 3000;
        public const int cTries = 3;
        /// <summary>
        /// Period passed to the liveness poller started in Link.
        /// </summary>
        public const int cLiveSeconds = 60;
        /// <summary>
        /// CheckLive treats a bridge heard from within this many seconds as alive without sending
        /// it anything.
        /// </summary>
        public const int cSilentSeconds = 150;
        public const int cMisses = 2;
        /// <summary>
        /// CheckLive rescans on every check whose count is a multiple of this, and on every check
        /// while no bridge is known.
        /// </summary>
        public const int cRescanChecks = 10;

        #endregion

        #region Fields

        /// <summary>
        /// Guards the dictionaries, the pending-request slot, the scan list and the socket
        /// references; it is held only briefly, never while waiting for a reply.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Keeps two Link calls from tearing down and rebuilding pollers and sockets at the same
        /// time.
        /// </summary>
        private readonly object _linkLock = new object();
        /// <summary>
        /// Serialises Request, because there is only one pending-reply slot and every reply is
        /// matched against it.
        /// </summary>
        private readonly object _requestLock = new object();
        /// <summary>
        /// Keeps the RegisterDevices run from Link and the rescan from CheckLive from probing the
        /// same devices at once.
        /// </summary>
        private readonly object _registerLock = new object();
        /// <summary>
        /// Known bridges keyed by bridge MAC; AddBridge adds or updates entries and nothing here
        /// removes them.
        /// </summary>
        private readonly Dictionary<string, cCoverBridge> _bridges = new Dictionary<string, cCoverBridge>();
        /// <summary>
        /// Blinds keyed by device MAC; a top-down bottom-up motor maps to a list of two blinds, one
        /// per rail, sharing that MAC.
        /// </summary>
        private readonly Dictionary<string, List<MotionBlind>> _blinds = new Dictionary<string, List<MotionBlind>>();
        private List<IPEndPoint> _endpoints = new List<IPEndPoint>();
        private string _key = string.Empty;
        private SOLNOTECUdp _listener;
        private SOLNOTECUdp _sender;
        /// <summary>
        /// Result sets of scans in progress; OnDeviceList writes each device-list reply into every
        /// set here, so overlapping scans all see the replies.
        /// </summary>
        private readonly List<Dictionary<string, cDeviceInfo>> _scans = new List<Dictionary<string, cDeviceInfo>>();
        private PCQueue<Action> _queue;
        private SOLNOTECPolling _statusPolling;
        private SOLNOTECPolling _livePolling;
        private volatile bool _disposed;
        /// <summary>
        /// Counts liveness checks made while bridges exist, to space out rescans.
        /// </summary>
        private int _liveChecks;
        /// <summary>
        /// The one request awaiting a reply; Request sets and clears it, and OnData fills in its
        /// response.
        /// </summary>
        private cPending _pending;
        /// <summary>
        /// Requests and scans are sent to port; the listener socket is created on pushPort.
        /// </summary>
        private int _port = MotionProtocol.cPort; private int _pushPort = MotionProtocol.cPushPort;

        #endregion

        #region Properties

        /// <summary>
        /// Period passed to the status poller when Link runs, so it must be set before Link.
        /// </summary>
        public int pollingSeconds { get; set; }
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onRefused;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action onBegin;
        public Action onEnd;

        public int port { get { return _port; } set { _port = value; }}
        public int pushPort { get { return _pushPort; } set { _pushPort = value; }}
        /// <summary>
        /// Returns a flattened copy taken under the lock, so callers can enumerate it while the
        /// driver keeps changing the dictionary.
        /// </summary>
        public List<MotionBlind> blinds { get { lock (_lock){ return _blinds.Values.SelectMany(L => L).ToList(); }}}

        #endregion

        #region Constructor

        public SOLNOTECMotionBlinds() {}

        #endregion

        #region Public Methods

        /// <summary>
        /// Blinds created later get their console callback in AddBlind.
        /// </summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            lock (_lock) { foreach (MotionBlind b in _blinds.Values.SelectMany(L => L)) b.onConsole = console; }
            if (_queue != null) _queue.onConsole = console;
            if (_listener != null) _listener.onConsole = console;
            if (_sender != null) _sender.onConsole = console;
        }

        public void Link(string addresses, string key)
        {
            onConsole?.Invoke("Link: addresses=" + addresses + " key=" + (string.IsNullOrEmpty(key) ? "(none)" : "(hidden)"));
            if (_disposed) return;
            lock (_linkLock)
            {
                // onEnd is called after the catch, so the host always gets a matching end, even
                // when linking throws.
                onBegin?.Invoke();
                try
                {
                    // The pollers are stopped first so neither CheckLive nor PollStatus runs
                    // against half-replaced endpoints or key.
                    _statusPolling?.Dispose(); _livePolling?.Dispose(); _statusPolling = null; _livePolling = null;
                    _endpoints = ParseEndpoints(addresses);
                    _key = (key ?? string.Empty).Trim();
                    // A malformed key is reported, but linking still goes ahead with it.
                    if (!MotionProtocol.isKey(_key)) onError?.Invoke("the key must be sixteen characters");
                    // Known bridges keep their own bridge key; only the access token derived from
                    // it and the configured key changes.
                    lock (_lock) { foreach (cCoverBridge b in _bridges.Values) b.token = MotionProtocol.accessToken(b.key, _key); }
                    // The queue is created once and reused across Link calls; each dequeued item
                    // is simply invoked.
                    if (_queue == null) { PCQueue<Action> queue = new PCQueue<Action>("MotionBlindsDriver", System.Threading.ThreadPriority.Normal, 100); queue.onConsole = onConsole; queue.onException = onException; queue.onDequeued = A => A(); _queue = queue; }
                    // Sockets must be running before RegisterDevices, because scan and status
                    // replies only arrive through OnData. Registration runs inline, so Link blocks
                    // for the scan and the per-device status requests.
                    StartSockets(); RegisterDevices();
                    SOLNOTECPolling livePolling = new SOLNOTECPolling(); livePolling.onTimedout = CheckLive; _livePolling = livePolling; livePolling.Start(cLiveSeconds);
                    SOLNOTECPolling statusPolling = new SOLNOTECPolling(); statusPolling.onTimedout = PollStatus; _statusPolling = statusPolling; statusPolling.Start(pollingSeconds);
                    // Dispose may have run while Link was scanning; in that case the pollers just
                    // started are stopped again and the sockets closed.
                    if (_disposed) { livePolling.Dispose(); statusPolling.Dispose(); _livePolling = null; _statusPolling = null; StopSockets(); }
                }
                catch (Exception er) { onException?.Invoke("Link", er); }
                onEnd?.Invoke();
            }
        }

        public static List<string> listed(string addresses) { return SOLNOTECUdp.addressList(addresses); }
        public static bool isAddress(string text) { return SOLNOTECUdp.isAddress(text); }

        /// <summary>
        /// Returns false for a malformed key and true when the first bridge found accepts a status
        /// request. Returns null when the answer can't be known: disposed, no bridge answered, no
        /// reply, or an exception. Only the first bridge is tested, and nothing is registered.
        /// </summary>
        public bool? checkLogin(string addresses, string key)
        {
            onConsole?.Invoke("checkLogin: addresses=" + addresses + " key=" + (string.IsNullOrEmpty(key) ? "(none)" : "(hidden)"));
            try
            {
                if (!MotionProtocol.isKey(key)) return false; if (_disposed) return null;
                StartSockets();
                // Invalid entries are dropped silently here, unlike in ParseEndpoints.
                List<IPEndPoint> endpoints = SOLNOTECUdp.addressList(addresses).Where(L => SOLNOTECUdp.isAddress(L)).Select(ParseEndpoint).ToList();
                cDeviceInfo d = Scan(endpoints).FirstOrDefault(L => L != null); if (d == null) return null;
                // With no motor behind the bridge the key can't be tested, so it is accepted.
                cDeviceProbe motor = d.probes.FirstOrDefault(L => L != null && MotionProtocol.isMotor(L.deviceType)); if (motor == null) return true;
                string bridgeToken = MotionProtocol.accessToken(d.key, key);
                JObject result = Request(d.endpoint, MotionProtocol.writeDevice(motor.mac, motor.deviceType, bridgeToken, new JObject { { "getStatus", 5 } }), "WriteDevice", motor.mac, cTries);
                // Any reply that carries an error field counts as a rejected key.
                if (result == null) return null; bool ok = result["error"] == null;
                onConsole?.Invoke(string.Format("checkLogin: reply from {0} keyOk={1}", d.endpoint, ok));
                return ok;
            }
            catch (Exception e) { onException?.Invoke("checkLogin", e); return null; }
        }

        /// <summary>
        /// Runs RefreshAll on the queue so the caller does not wait for the status requests.
        /// </summary>
        public void Refresh() { onConsole?.Invoke("Refresh"); _queue?.TryEnqueue(RefreshAll); }

        /// <summary>
        /// The flag is set first so loops in Request, RegisterDevices and the pollers stop at their
        /// next check. StopSockets also disposes the queue, after which Send and Refresh do
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Dispose");
            _disposed = true;
            _statusPolling?.Dispose(); _livePolling?.Dispose(); _statusPolling = null; _livePolling = null;
            StopSockets();
            lock (_lock) { foreach (MotionBlind b in _blinds.Values.SelectMany(L => L)) b.Dispose(); }
        }

        #endregion

        #region Control Sending

        /// <summary>
        /// The queue reference is copied once so a concurrent StopSockets can't null it between the
        /// check and the enqueue; when the queue is full, the command is dropped and only logged.
        /// </summary>
        internal void Send(MotionBlind blind, JObject message) { onConsole?.Invoke("Send: blind=" + blind.ID + " message=" + message.ToString(Newtonsoft.Json.Formatting.None)); PCQueue<Action> queue = _queue; if (queue == null) return; if (!queue.TryEnqueue(() => SendNow(blind, message))) onConsole?.Invoke("Send: blind=" + blind.ID + " queue full, discarded"); }

        /// <summary>
        /// Tries the command at most twice. A refusal carrying a bridge key different from the
        /// stored one is taken as a key change: OnAlive stores the key and recomputes b.token, and
        /// the loop retries with it. A second refusal, or one without a new key, is reported
        /// through IsRefused.
        /// </summary>
        private void SendNow(MotionBlind blind, JObject message)
        {
            onConsole?.Invoke("SendNow: blind=" + blind.ID);
            cCoverBridge b = FindBridge(blind); if (b == null) return;
            for (int i = 0; i < 2; i++)
            {
                JObject r = Request(b.endpoint, MotionProtocol.writeDevice(blind.mac, blind.deviceType, b.token, message), "WriteDevice", blind.mac, cTries);
                // No reply after three tries ends the command with only this log line.
                if (r == null) { onConsole?.Invoke("SendNow: blind=" + blind.ID + " bridge not replying"); return; }
                if (r["error"] == null) return;
                string token = MotionProtocol.text(r["token"]);
                if (string.IsNullOrEmpty(token) || token == b.key || i == 1) { IsRefused(b, r); return; }
                OnAlive(b.mac, token, null);
            }
        }

        internal void RequestStatus(MotionBlind blind) { onConsole?.Invoke("RequestStatus: blind=" + blind.ID); if (_disposed) return; _queue?.TryEnqueue(() => RefreshBlind(blind)); }

        /// <summary>
        /// Sends one status request with no retries; a refusal is reported, and any other reply is
        /// processed as polled rather than pushed data.
        /// </summary>
        private void RefreshBlind(MotionBlind blind)
        {
            onConsole?.Invoke("RefreshBlind: blind=" + blind.ID);
            cCoverBridge b = FindBridge(blind); if (b == null) return;
            JObject r = Request(b.endpoint, MotionProtocol.writeDevice(blind.mac, blind.deviceType, b.token, new JObject { { "getStatus", 5 } }), "WriteDevice", blind.mac, 1);
            if (IsRefused(b, r)) return; if (r != null) OnStatus(blind.mac, r, false);
        }

        /// <summary>
        /// Returns false both for no reply and for a reply with no error field, so callers test for
        /// null separately.
        /// </summary>
        private bool IsRefused(cCoverBridge b, JObject r)
        {
            onConsole?.Invoke("IsRefused: bridge=" + b.mac);
            if (r == null || r["error"] == null) return false;
            string err = MotionProtocol.text(r["error"]);
            onConsole?.Invoke("Device " + b.mac + " error=" + err);
            onError?.Invoke(string.Format("The cover bridge at {0} refused the command: {1}", b.endpoint.Address, err));
            onRefused?.Invoke();
            return true;
        }

        private cCoverBridge FindBridge(MotionBlind blind) { onConsole?.Invoke("FindBridge: blind=" + blind.ID); lock (_lock) return _bridges.TryGetValue(blind.bridgeMac, out cCoverBridge b) ? b : null; }

        #endregion

        #region Probing

        /// <summary>
        /// OnData completes the request with a reply whose msgType equals command and, when device
        /// is set, whose mac equals device. The pending slot is cleared in a finally block, so
        /// replies arriving between requests find nothing to complete.
        /// </summary>
        private JObject Request(IPEndPoint ep, string message, string command, string device, int tries)
        {
            onConsole?.Invoke(string.Format("Request: endpoint={0} command={1} device={2}", ep, command, device));
            lock (_requestLock)
            {
                ManualResetEvent evt = new ManualResetEvent(false);
                try
                {
                    // The slot is published under _lock because OnData reads it under the same
                    // lock.
                    cPending p = new cPending { command = command, device = device, done = evt }; lock (_lock) _pending = p;
                    // Math.Max makes tries of zero or less still send once. Only the first attempt
                    // sends the message as given; each retry gets a fresh msgID. Each wait lasts
                    // three seconds, so three unanswered tries block about nine seconds before
                    // null is returned.
                    try { for (int attempt = 0; attempt < Math.Max(tries, 1) && !_disposed; attempt++) { Transmit(attempt == 0 ? message : RenewMessageId(message), ep); if (evt.WaitOne(cReplyMs)) break; } }
                    finally { lock (_lock) _pending = null; }
                    if (p.response != null) onConsole?.Invoke(string.Format("Request: endpoint={0} reply={1}", ep, p.response.ToString(Newtonsoft.Json.Formatting.None)));
                    return p.response;
                }
                finally { evt.Dispose(); }
            }
        }

        /// <summary>
        /// Text that does not parse is resent unchanged.
        /// </summary>
        private string RenewMessageId(string message)
        {
            onConsole?.Invoke("RenewMessageId");
            JObject o = MotionProtocol.parse(message); if (o == null) return message;
            o["msgID"] = MotionProtocol.msgId(); return o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// After StopSockets there is no sender, and the message is dropped without notice.
        /// </summary>
        private void Transmit(string message, IPEndPoint ep)
        {
            onConsole?.Invoke(string.Format("Transmit: endpoint={0} data={1}", ep, message));
            SOLNOTECUdp u; lock (_lock) { u = _sender; }
            if (u == null) return; u.Send(message, ep);
        }

        #endregion

        #region Scan

        /// <summary>
        /// Each entry is an address with an optional ':port' suffix; without one, port is used,
        /// which is 32100 unless changed. Entries that fail isAddress are reported through onError
        /// and skipped.
        /// </summary>
        private List<IPEndPoint> ParseEndpoints(string text)
        {
            onConsole?.Invoke("ParseEndpoints: text=" + text);
            List<IPEndPoint> list = new List<IPEndPoint>();
            foreach (string item in SOLNOTECUdp.addressList(text))
            {
                if (!SOLNOTECUdp.isAddress(item)) { onError?.Invoke("not an address: " + item + ", skipped"); continue; }
                string[] parts = item.Split(':'); list.Add(new IPEndPoint(IPAddress.Parse(parts[0]), parts.Length == 2 ? int.Parse(parts[1]) : port));
            }
            return list;
        }

        /// <summary>
        /// Returns early only when both sockets are running; otherwise both are replaced. Both
        /// sockets deliver to OnData, so replies to the sender's requests and pushes to the
        /// listener take one path. The old sockets are disposed inside the lock after the new ones
        /// are stored, and the new ones are started outside it.
        /// </summary>
        private void StartSockets()
        {
            onConsole?.Invoke("StartSockets");
            lock (_lock)
            {
                if (_listener != null && _listener.IsRunning && _sender != null && _sender.IsRunning) return;
                SOLNOTECUdp oldListener = _listener, oldSender = _sender;
                SOLNOTECUdp listener = new SOLNOTECUdp("255.255.255.255", pushPort, true, false, false, true); listener.multicastAllInterfaces = true; listener.traceRx = false; listener.onConsole = onConsole; listener.onException = onException; listener.onDataString = OnData;
                SOLNOTECUdp sender = new SOLNOTECUdp("255.255.255.255", port, false, false, false, false); sender.localPort = 0; sender.traceRx = false; sender.onConsole = onConsole; sender.onException = onException; sender.onDataString = OnData;
                _listener = listener; _sender = sender;
                oldListener?.Dispose(); oldSender?.Dispose();
            }
            _listener?.Start(); _sender?.Start();
        }

        /// <summary>
        /// Detaches both sockets under the lock and disposes them outside it. The work queue is
        /// disposed too, so the next Link builds a new one.
        /// </summary>
        private void StopSockets()
        {
            onConsole?.Invoke("StopSockets");
            SOLNOTECUdp listener, sender; lock (_lock) { listener = _listener; sender = _sender; _listener = null; _sender = null; }
            listener?.Dispose(); sender?.Dispose(); _queue?.Dispose(); _queue = null;
        }

        /// <summary>
        /// For every bridge the scan finds, sends each listed motor a status request and registers
        /// it on reply.
        /// </summary>
        private void RegisterDevices()
        {
            onConsole?.Invoke("RegisterDevices");
            lock (_registerLock)
            {
                foreach (cDeviceInfo info in Scan(_endpoints))
                {
                    if (_disposed) return;
                    cCoverBridge bridge = AddBridge(info);
                    int failed = 0; bool answered = false;
                    foreach (cDeviceProbe probe in bridge.probes.ToList())
                    {
                        if (_disposed) return;
                        // Entries that are not motors are skipped; the bridge's own entry is
                        // skipped without a log line.
                        if (!MotionProtocol.isMotor(probe.deviceType))
                        {
                            if (!MotionProtocol.isBridge(probe.deviceType)) onConsole?.Invoke("Device " + probe.mac + " type=" + probe.deviceType + " not supported, skipped");
                            continue;
                        }
                        // A motor registered earlier counts as answered and is not probed again.
                        lock (_lock) { if (_blinds.ContainsKey(probe.mac)) { answered = true; continue; } }
                        bool? added = AddBlind(bridge, probe);
                        // IsRefused has already reported the refusal, so the bridge's remaining
                        // motors are not tried.
                        if (added == false) { answered = true; break; }
                        if (added == true) answered = true; else failed++;
                    }
                    // The error is raised only when some probe got no reply and none answered:
                    // three motors that all time out give failed 3 and answered false.
                    if (failed > 0 && !answered)
                    {
                        onConsole?.Invoke("Device " + bridge.mac + " no device answered");
                        onError?.Invoke(string.Format("The cover bridge at {0} did not answer any status request", bridge.endpoint.Address));
                        onRefused?.Invoke();
                    }
                }
            }
        }

        /// <summary>
        /// Creates the bridge on first sight, or else updates the existing object in place so
        /// holders of it see the new endpoint and probes.
        /// </summary>
        private cCoverBridge AddBridge(cDeviceInfo info)
        {
            onConsole?.Invoke(string.Format("AddBridge: mac={0} endpoint={1}", info.mac, info.endpoint));
            lock (_lock)
            {
                cCoverBridge b;
                if (!_bridges.TryGetValue(info.mac, out b)) { b = new cCoverBridge { mac = info.mac }; _bridges[info.mac] = b; }
                else if (!b.endpoint.Equals(info.endpoint)) onConsole?.Invoke(string.Format("AddBridge: mac={0} now at {1}", info.mac, info.endpoint));
                // A fresh scan resets last, so CheckLive waits cSilentSeconds before probing this
                // bridge again.
                b.deviceType = info.deviceType; b.endpoint = info.endpoint; b.productId = info.productId;
                b.probes = info.probes.ToList(); b.last = DateTime.UtcNow;
                // The access token is recomputed only when the bridge key changed or no token was
                // derived yet.
                if (b.key != info.key || b.token == null) { b.key = info.key; b.token = MotionProtocol.accessToken(info.key, _key); }
                onConsole?.Invoke(string.Format("AddBridge: {0}", b));
                return b;
            }
        }

        /// <summary>
        /// Returns null when the status request went unanswered and false when the bridge refused
        /// it. Returns true when blinds were added or there was nothing to add, including a reply
        /// without data or a MAC registered meanwhile by another path.
        /// </summary>
        private bool? AddBlind(cCoverBridge bridge, cDeviceProbe probe)
        {
            onConsole?.Invoke("AddBlind: mac=" + probe.mac + " type=" + probe.deviceType);
            JObject r = Request(bridge.endpoint, MotionProtocol.writeDevice(probe.mac, probe.deviceType, bridge.token, new JObject { { "getStatus", 5 } }), "WriteDevice", probe.mac, cTries);
            if (r == null) return null;
            if (IsRefused(bridge, r)) return false;
            JObject data = r["data"] as JObject;
            if (data == null) { onConsole?.Invoke("Device " + probe.mac + " sent no status, skipped"); return true; }
            List<MotionBlind> list = new List<MotionBlind>();
            // A top-down bottom-up motor becomes two blinds, top rail and bottom rail, built from
            // the same status data.
            if (probe.deviceType == MotionProtocol.cTopDownBottomUp)
            {
                list.Add(new MotionBlind(this, probe.mac, probe.deviceType, bridge.mac, MotionRail.top, data));
                list.Add(new MotionBlind(this, probe.mac, probe.deviceType, bridge.mac, MotionRail.bottom, data));
            }
            else list.Add(new MotionBlind(this, probe.mac, probe.deviceType, bridge.mac, MotionRail.none, data));
            // Checked again under the lock because the status request above ran unlocked; the list
            // stored first wins and this one is not used.
            lock (_lock) { if (_blinds.ContainsKey(probe.mac)) return true; _blinds[probe.mac] = list; }
            foreach (MotionBlind blind in list)
            {
                // onChanged is attached only after the first applyState call, and the host
                // learns of the new blind through onAdd.
                blind.onConsole = onConsole; blind.onException = onException;
                blind.Address = bridge.endpoint.Address.ToString();
                blind.applyState(data, false);
                blind.onChanged = OnChanged;
                onConsole?.Invoke(string.Format("AddBlind: added {0}", blind));
                onAdd?.Invoke(blind);
            }
            return true;
        }

        /// <summary>
        /// Registers an empty result set in _scans so OnDeviceList fills it while the scan runs.
        /// Each of two passes broadcasts a device-list request and sends one to every configured
        /// endpoint, then waits one second and then two, so a scan takes about three seconds.
        /// Replies arriving after the set is removed are not counted.
        /// </summary>
        private List<cDeviceInfo> Scan(List<IPEndPoint> endpoints)
        {
            onConsole?.Invoke(string.Format("Scan: {0} address(es)", endpoints.Count));
            Dictionary<string, cDeviceInfo> found = new Dictionary<string, cDeviceInfo>(); lock (_lock) _scans.Add(found);
            try
            {
                IPEndPoint broadcast = new IPEndPoint(IPAddress.Parse(Environment.GetEnvironmentVariable("MOTION_BROADCAST") ?? "255.255.255.255"), port);
                for (int pass = 0; pass < 2; pass++)
                {
                    Transmit(MotionProtocol.getDeviceList(), broadcast); foreach (IPEndPoint ep in endpoints) Transmit(MotionProtocol.getDeviceList(), ep); Thread.Sleep(pass == 0 ? 1000 : 2000);
                }
            }
            catch (Exception er) { onException?.Invoke("Scan", er); }
            lock (_lock) { _scans.Remove(found); onConsole?.Invoke(string.Format("Scan: {0} device(s) found", found.Count)); return found.Values.ToList(); }
        }

        private void OnData(IPEndPoint from, string text)
        {
            onConsole?.Invoke(string.Format("OnData: from={0} data={1}", from, text));
            try
            {
                JObject o = MotionProtocol.parse(text); if (o == null) return;
                string msg = MotionProtocol.text(o["msgType"]) ?? string.Empty; string mac = MotionProtocol.text(o["mac"]) ?? string.Empty;
                // Acknowledgements of these types are dropped before matching, so they never
                // complete a pending request.
                if (msg == "WriteDeviceAck" || msg == "ReportWifiRssiAck" || msg == "BridgeKeyAck") return;
                // A matching reply completes the pending request and is still dispatched below as
                // well.
                lock (_lock) { cPending p = _pending; if (p != null && p.command == msg && (p.device == null || p.device == mac)) { p.response = o; try { p.done.Set(); } catch { } } }
                // Through OnStatus's push flag, ReportWriteDataAck is handled as pushed data and
                // ReportWriteData as polled data.
                if (msg == "GetDeviceListAck") OnDeviceList(from, o);
                else if (msg == "Heartbeat") OnHeartbeat(from, o);
                else if (msg == "ReportWriteDataAck") OnStatus(mac, o, true);
                else if (msg == "ReportWriteData") OnStatus(mac, o, false);
            }
            catch (Exception er) { onException?.Invoke("OnData", er); }
        }

        /// <summary>
        /// Records the reply in every scan in progress, then treats it as a sign of life from that
        /// bridge.
        /// </summary>
        private void OnDeviceList(IPEndPoint from, JObject o)
        {
            cDeviceInfo inf;
            onConsole?.Invoke(string.Format("OnDeviceList: device list from {0}", from));
            string mac = MotionProtocol.text(o["mac"]) ?? string.Empty; if (mac.Length == 0) return;
            lock (_lock)
            {
                foreach (Dictionary<string, cDeviceInfo> dictionary in _scans)
                {
                    // A reply from a configured address replaces an entry first made from a
                    // broadcast reply. The new entry keeps the devices already listed but takes
                    // the new endpoint; other repeat replies only update the existing entry.
                    if (!dictionary.TryGetValue(mac, out inf) || _endpoints.Any(d => Equals(d.Address, from.Address)))
                    { cDeviceInfo prev = inf; inf = new cDeviceInfo { mac = mac, endpoint = from }; if (prev != null) inf.probes.AddRange(prev.probes); dictionary[mac] = inf; }
                    // A reply without a token keeps the key from an earlier reply.
                    inf.deviceType = MotionProtocol.text(o["deviceType"]) ?? string.Empty; inf.key = MotionProtocol.text(o["token"]) ?? inf.key;
                    inf.productId = MotionProtocol.text(o["productId"]) ?? MotionProtocol.text(o["model"]) ?? string.Empty;
                    if (o["data"] is JArray L) foreach (JToken t in L)
                    {
                        string sub = MotionProtocol.text(t["mac"]) ?? string.Empty;
                        // Devices are merged by MAC, so the two scan passes never list a motor
                        // twice.
                        if (sub.Length > 0 && !inf.probes.Any(d => d.mac == sub))
                            inf.probes.Add(new cDeviceProbe { mac = sub, deviceType = MotionProtocol.text(t["deviceType"]) ?? string.Empty });
                    }
                }
            }
            OnAlive(mac, MotionProtocol.text(o["token"]), from);
        }

        private void OnHeartbeat(IPEndPoint from, JObject o)
        {
            onConsole?.Invoke(string.Format("OnHeartbeat: from={0}", from));
            string mac = MotionProtocol.text(o["mac"]) ?? string.Empty;
            OnAlive(mac, MotionProtocol.text(o["token"]), from);
        }

        #endregion

        #region Status

        /// <summary>
        /// sub is a bridge MAC, and unknown MACs are ignored. A message from a new address that is
        /// not loopback moves the bridge there, keeping its port, and the blinds behind it get the
        /// new address. from is null when SendNow reports a changed key, so no move happens then.
        /// </summary>
        private void OnAlive(string sub, string token, IPEndPoint from)
        {
            onConsole?.Invoke(string.Format("OnAlive: sub={0} from={1}", sub, from));
            cCoverBridge b; List<MotionBlind> moved = null; bool revived;
            lock (_lock)
            {
                if (!_bridges.TryGetValue(sub, out b)) return;
                if (from != null && !from.Address.Equals(IPAddress.Loopback) && !from.Address.Equals(b.endpoint.Address))
                {
                    onConsole?.Invoke(string.Format("OnAlive: sub={0} rebinding endpoint from {1} to {2}", sub, b.endpoint, from.Address));
                    b.endpoint = new IPEndPoint(from.Address, b.endpoint.Port);
                    moved = _blinds.Values.SelectMany(L => L).Where(d => d.bridgeMac == sub).ToList();
                }
                // Any sign of life clears the miss count; a bridge that was offline brings its
                // blinds back online through OnLive.
                b.last = DateTime.UtcNow; b.misses = 0; revived = !b.live; b.live = true;
                // A new bridge key means a new access token, which the next request built from
                // b.token uses.
                if (!string.IsNullOrEmpty(token) && token != b.key) { onConsole?.Invoke("Device " + sub + " token changed to " + token); b.key = token; b.token = MotionProtocol.accessToken(token, _key); }
            }
            if (moved != null) foreach (MotionBlind d in moved) d.Address = b.endpoint.Address.ToString();
            if (revived) OnLive(b, true);
        }

        /// <summary>
        /// Applies the data to every rail blind that shares the device MAC; messages without a data
        /// object, or from unknown MACs, are ignored.
        /// </summary>
        private void OnStatus(string sub, JObject pay, bool push)
        {
            onConsole?.Invoke(string.Format("OnStatus: sub={0} push={1}", sub, push));
            JObject data = pay["data"] as JObject; if (data == null) return;
            List<MotionBlind> list; lock (_lock) { if (!_blinds.TryGetValue(sub, out list)) return; }
            foreach (MotionBlind b in list) b.applyState(data, push);
        }

        private void OnLive(cCoverBridge b, bool live)
        {
            onConsole?.Invoke(string.Format("OnLive: bridge={0} live={1}", b.mac, live));
            // The live argument is replaced by the bridge's flag read under the lock, so blinds
            // get the current state even if it changed after the caller decided.
            List<MotionBlind> list; lock (_lock) { live = b.live; list = _blinds.Values.SelectMany(L => L).Where(d => d.bridgeMac == b.mac).ToList(); }
            foreach (MotionBlind d in list) d.markAvailable(live);
        }

        /// <summary>
        /// A bridge that stayed silent for cSilentSeconds gets one device-list request. Each
        /// unanswered check raises misses, and the second miss in a row takes a live bridge
        /// offline; any message resets misses through OnAlive.
        /// </summary>
        private void CheckLive()
        {
            onConsole?.Invoke("CheckLive");
            if (_disposed) return;
            List<cCoverBridge> bridges; lock (_lock) bridges = _bridges.Values.ToList();
            // With no bridge known the check counts as a success, so the poller is not marked
            // failed before anything is found.
            bool some = bridges.Count == 0;
            foreach (cCoverBridge b in bridges)
            {
                if (_disposed) return;
                if ((DateTime.UtcNow - b.last).TotalSeconds < cSilentSeconds) { some = true; continue; }
                if (Request(b.endpoint, MotionProtocol.getDeviceList(), "GetDeviceListAck", b.mac, 1) != null) { some = true; continue; }
                bool flag; lock (_lock) { flag = ++b.misses >= cMisses && b.live; if (flag) b.live = false; }
                if (flag) { onConsole?.Invoke(string.Format("CheckLive: bridge={0} not replying at {1}", b.mac, b.endpoint)); OnLive(b, false); }
            }
            if (some) _livePolling?.Succeeded(); else _livePolling?.Failed();
            // With no bridges, every check rescans. Otherwise _liveChecks counts up and only the
            // tenth, twentieth and so on rescan. The counter moves only while bridges exist,
            // because && skips the increment when the count is zero.
            if (bridges.Count != 0 && ++_liveChecks % cRescanChecks != 0) return;
            int before; lock (_lock) before = _blinds.Count;
            RegisterDevices();
            int after; lock (_lock) after = _blinds.Count;
            // onEnd is raised again only when the rescan registered more devices, telling the host
            // the set grew.
            if (after > before && !_disposed) onEnd?.Invoke();
        }

        /// <summary>
        /// Reads status once per device MAC through the first blind in its list, skipping devices
        /// whose bridge is unknown or offline. The poller hears of success when any reply came and
        /// of failure when requests went out but none were answered. It hears nothing when no
        /// request was sent.
        /// </summary>
        private void PollStatus()
        {
            onConsole?.Invoke("PollStatus");
            if (_disposed) return;
            List<KeyValuePair<string, MotionBlind>> list; lock (_lock) list = _blinds.Select(d => new KeyValuePair<string, MotionBlind>(d.Key, d.Value.FirstOrDefault())).Where(d => d.Value != null).ToList();
            bool some = false, lost = false;
            foreach (KeyValuePair<string, MotionBlind> pair in list)
            {
                if (_disposed) return;
                cCoverBridge b = FindBridge(pair.Value); if (b == null || !b.live) continue;
                JObject result = Request(b.endpoint, MotionProtocol.readDevice(pair.Key, pair.Value.deviceType, b.token), "ReportWriteData", pair.Key, 1);
                if (result == null) { lost = true; continue; } some = true;
            }
            if (some) _statusPolling?.Succeeded(); else if (lost) _statusPolling?.Failed();
        }

        #endregion

        #region Refresh

        private void RefreshAll()
        {
            // One blind per device MAC is refreshed, preferring one whose deviceType is
            // WindowCovering; OnStatus then updates every rail sharing that MAC.
            List<MotionBlind> list; lock (_lock) list = _blinds.Values.Select(L => L.FirstOrDefault(d => d.deviceType == "WindowCovering") ?? L.FirstOrDefault()).ToList();
            foreach (MotionBlind d in list) RefreshBlind(d);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Parses without validating; checkLogin filters entries with isAddress first.
        /// </summary>
        private IPEndPoint ParseEndpoint(string text) { string[] parts = text.Split(':'); return new IPEndPoint(IPAddress.Parse(parts[0]), parts.Length == 2 ? int.Parse(parts[1]) : port); }

        /// <summary>
        /// Forwards a blind's change to the host as an update.
        /// </summary>
        private void OnChanged(MotionBlind blind) { onUpdate?.Invoke(blind); }

        #endregion

        #region Nested

        /// <summary>
        /// live starts true, so a newly found bridge counts as online until two liveness checks in
        /// a row go unanswered. key holds the bridge's own key from its messages, and token holds
        /// the access token derived from key and the configured key.
        /// </summary>
        private sealed class cCoverBridge
        {
            #region Properties
            public string mac; public string deviceType; public IPEndPoint endpoint; public string key; public string token; public string productId;
            public DateTime last; public int misses; public bool live = true;
            public List<cDeviceProbe> probes = new List<cDeviceProbe>();
            #endregion Properties

            public override string ToString() { return string.Format("{0} type={1} at {2}, {3} device(s), product {4}", mac, deviceType, endpoint, probes.Count, productId); }
        }

        /// <summary>
        /// One bridge as seen by a scan, together with the devices it listed; AddBridge copies it
        /// into a cCoverBridge.
        /// </summary>
        private sealed class cDeviceInfo
        {
            public string mac; public string deviceType; public IPEndPoint endpoint; public string key; public string productId;
            public readonly List<cDeviceProbe> probes = new List<cDeviceProbe>();
        }

        private sealed class cDeviceProbe { public string mac; public string deviceType; }

        /// <summary>
        /// OnData fills in response and then sets done; Request reads response after its wait ends.
        /// </summary>
        private sealed class cPending
        {
            public string command; public string device; public JObject response; public ManualResetEvent done;
        }

        #endregion
    }
}
