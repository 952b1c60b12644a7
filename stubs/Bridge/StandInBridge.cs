/*
 * STAND-IN for a motorised-blind bridge: the UDP/JSON hub that src/Devices/driver.MotionBlinds.cs
 * talks to. It is not the real device; it answers the driver's messages as that code, MotionBlind.cs
 * and MotionProtocol.cs read them, from state it keeps: the bridge's MAC, type and 16-character
 * token, the user key each AccessToken (AES-128-ECB of the token under the key, upper-case hex) is
 * checked against, and three motors (a roller with tilt, a top-down/bottom-up motor and a one-way
 * roller). Positions run 0 (open) to 100 (closed) and move at 100 per travelMs. When a two-way
 * motor's move ends, a ReportWriteDataAck is pushed to pushPort at the address the last request
 * came from, where heartbeats go too. silent stops all answers, pushes and heartbeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace Stubs.Bridge
{
    public class StandInBridge : IDisposable
    {
        public class Motor
        {
            public string mac; public string deviceType; public int type; public int wirelessMode = 1;
            public int battery = 1210; public int rssi = -62; public int favorite = 50;
            /// <summary>Whole motor: position and tilt angle. Rails: top is "Right", bottom is "Left".</summary>
            public double position, target, angle, targetAngle, top, topTarget, bottom, bottomTarget;
            /// <summary>Set by a command; the report is pushed when the motor comes to rest.</summary>
            public bool busy;
            public bool isRails { get { return deviceType == cTopDownBottomUp; } }
            public bool moving { get { return position != target || angle != targetAngle || top != topTarget || bottom != bottomTarget; } }
        }

        public const string cBridgeType = "02000001";
        public const string cBlind = "10000000";
        public const string cTopDownBottomUp = "10000001";

        public string mac = "f0c77f1a2b3c";
        public string token = "T0k3nOfTheBr1dge";
        public string key = "StandInUserKey16";
        public int travelMs = 3000;
        public int heartbeatMs = 30000;
        public int pushPort = 32101;
        public volatile bool silent;
        public Action<string> onLog;
        public readonly List<Motor> motors = new List<Motor>
        {
            new Motor { mac = "f0c77f1a2b3c0001", deviceType = cBlind, type = 21, position = 0, target = 0, angle = 90, targetAngle = 90 },
            new Motor { mac = "f0c77f1a2b3c0002", deviceType = cTopDownBottomUp, type = 17, top = 0, topTarget = 0, bottom = 60, bottomTarget = 60 },
            new Motor { mac = "f0c77f1a2b3c0003", deviceType = cBlind, type = 1, wirelessMode = 0, position = 100, target = 100 },
        };

        /// <summary>The bound address and port (port 0 binds a free one).</summary>
        public IPEndPoint endpoint { get { return (IPEndPoint)_udp.Client.LocalEndPoint; } }

        readonly object _lock = new object();
        readonly UdpClient _udp;
        readonly Thread _receiver, _ticker;
        volatile bool _stopped;
        IPAddress _driver = IPAddress.Loopback;
        long _msgId;

        public StandInBridge(string address = "127.0.0.1", int port = 32100)
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
            _receiver = new Thread(Receive) { IsBackground = true, Name = "StandInBridge rx" };
            _ticker = new Thread(Tick) { IsBackground = true, Name = "StandInBridge tick" };
        }

        public void Start() { _receiver.Start(); _ticker.Start(); onLog?.Invoke("bridge " + mac + " listening on " + endpoint); }

        public void Dispose() { _stopped = true; _udp.Close(); }

        public Motor motor(string mac) { lock (_lock) return motors.First(m => m.mac == mac); }

        public static string accessToken(string token, string key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                return Convert.ToHexString(aes.EncryptEcb(Encoding.UTF8.GetBytes(token), PaddingMode.None));
            }
        }

        void Receive()
        {
            while (!_stopped)
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0); byte[] bytes;
                try { bytes = _udp.Receive(ref from); } catch (Exception) { if (_stopped) return; continue; }
                if (silent) continue;
                try { Answer(from, JsonNode.Parse(Encoding.ASCII.GetString(bytes)) as JsonObject); }
                catch (Exception e) { onLog?.Invoke("bad message from " + from + ": " + e.Message); }
            }
        }

        void Answer(IPEndPoint from, JsonObject m)
        {
            string type = (string)m["msgType"];
            onLog?.Invoke("<- " + from + " " + m.ToJsonString());
            lock (_lock) _driver = from.Address;
            if (type == "GetDeviceList")
            {
                JsonArray list = new JsonArray(new JsonObject { ["mac"] = mac, ["deviceType"] = cBridgeType });
                lock (_lock) foreach (Motor x in motors) list.Add(new JsonObject { ["mac"] = x.mac, ["deviceType"] = x.deviceType });
                Send(from, new JsonObject { ["msgType"] = "GetDeviceListAck", ["mac"] = mac, ["deviceType"] = cBridgeType, ["ProtocolVersion"] = "0.9", ["token"] = token, ["msgID"] = Id(), ["data"] = list });
                return;
            }
            if (type != "WriteDevice" && type != "ReadDevice") return;
            // A write is answered as "WriteDevice" and a read as "ReportWriteData", the msgTypes the driver waits for.
            string reply = type == "WriteDevice" ? "WriteDevice" : "ReportWriteData";
            string sub = (string)m["mac"];
            JsonObject answer = new JsonObject { ["msgType"] = reply, ["mac"] = sub, ["deviceType"] = (string)m["deviceType"], ["msgID"] = Id() };
            Motor d; lock (_lock) d = motors.FirstOrDefault(x => x.mac == sub);
            // Only motors take device writes; the bridge's own entry in its list is no motor.
            string error = (string)m["AccessToken"] != accessToken(token, key) ? "AccessToken is wrong" : d == null ? "no such device" : null;
            if (error != null) { answer["error"] = error; answer["token"] = token; Send(from, answer); return; }
            if (m["data"] is JsonObject data) lock (_lock) Command(d, data);
            lock (_lock) answer["data"] = Status(d);
            Send(from, answer);
        }

        /// <summary>
        /// Whole motors take operation (0 close, 1 open, 2 stop, 7/8 jog, 11 save and 12 go to the
        /// favourite), targetPosition and targetAngle; rails take a position under "Right" (top) or
        /// "Left" (bottom), where 2 is the stop code the driver sends there.
        /// </summary>
        void Command(Motor d, JsonObject data)
        {
            foreach (KeyValuePair<string, JsonNode> p in data)
            {
                int v = (int)p.Value; d.busy |= p.Key != "getStatus";
                if (p.Key == "operation")
                    switch (v)
                    {
                        case 0: d.target = 100; break;
                        case 1: d.target = 0; break;
                        case 2: d.target = d.position; d.targetAngle = d.angle; break;
                        case 7: d.target = Math.Max(0, Math.Round(d.position) - 5); break;
                        case 8: d.target = Math.Min(100, Math.Round(d.position) + 5); break;
                        case 11: d.favorite = (int)Math.Round(d.position); break;
                        case 12: d.target = d.favorite; break;
                    }
                else if (p.Key == "targetPosition") d.target = Clamp(v, 100);
                else if (p.Key == "targetAngle") d.targetAngle = Clamp(v, 180);
                else if (p.Key == "Right") d.topTarget = v == 2 ? d.top : Clamp(v, 100);
                else if (p.Key == "Left") d.bottomTarget = v == 2 ? d.bottom : Clamp(v, 100);
            }
        }

        /// <summary>
        /// The keys applyState reads. Direction codes (1 opening, 0 closing, 2 stopped) go under
        /// operation for a whole motor and under targetPositionRight/Left for rails.
        /// </summary>
        JsonObject Status(Motor d)
        {
            JsonObject s = new JsonObject { ["type"] = d.type, ["wirelessMode"] = d.wirelessMode, ["batteryLevel"] = d.battery, ["RSSI"] = d.rssi };
            if (d.wirelessMode == 0) return s;
            if (d.isRails)
            {
                s["currentAngleRight"] = (int)Math.Round(d.top); s["targetPositionRight"] = Code(d.top, d.topTarget);
                s["currentAngleLeft"] = (int)Math.Round(d.bottom); s["targetPositionLeft"] = Code(d.bottom, d.bottomTarget);
                return s;
            }
            s["operation"] = Code(d.position, d.target); s["currentAngle"] = (int)Math.Round(d.position); s["targetPosition"] = (int)Math.Round(d.target);
            s["currentAngleY"] = (int)Math.Round(d.angle);
            return s;
        }

        void Tick()
        {
            DateTime beat = DateTime.UtcNow, last = DateTime.UtcNow;
            while (!_stopped)
            {
                Thread.Sleep(20);
                DateTime now = DateTime.UtcNow; double step = 100.0 * (now - last).TotalMilliseconds / Math.Max(1, travelMs); last = now;
                List<JsonObject> pushes = new List<JsonObject>(); IPAddress driver;
                lock (_lock)
                {
                    driver = _driver;
                    foreach (Motor d in motors)
                    {
                        d.position = Move(d.position, d.target, step); d.angle = Move(d.angle, d.targetAngle, step);
                        d.top = Move(d.top, d.topTarget, step); d.bottom = Move(d.bottom, d.bottomTarget, step);
                        if (!d.busy || d.moving) continue;
                        d.busy = false;
                        if (d.wirelessMode != 0) pushes.Add(new JsonObject { ["msgType"] = "ReportWriteDataAck", ["mac"] = d.mac, ["deviceType"] = d.deviceType, ["msgID"] = Id(), ["data"] = Status(d) });
                    }
                }
                if (silent) continue;
                foreach (JsonObject p in pushes) Send(new IPEndPoint(driver, pushPort), p);
                if ((now - beat).TotalMilliseconds < heartbeatMs) continue;
                beat = now;
                Send(new IPEndPoint(driver, pushPort), new JsonObject { ["msgType"] = "Heartbeat", ["mac"] = mac, ["deviceType"] = cBridgeType, ["token"] = token, ["data"] = new JsonObject { ["currentState"] = 2, ["numberOfDevices"] = motors.Count, ["RSSI"] = -60 } });
            }
        }

        void Send(IPEndPoint to, JsonObject m)
        {
            string text = m.ToJsonString();
            onLog?.Invoke("-> " + to + " " + text);
            try { byte[] b = Encoding.ASCII.GetBytes(text); _udp.Send(b, b.Length, to); } catch (Exception e) { if (!_stopped) onLog?.Invoke("send failed: " + e.Message); }
        }

        static double Move(double v, double target, double step) { return Math.Abs(target - v) <= step ? target : v + Math.Sign(target - v) * step; }
        static double Clamp(int v, int max) { return Math.Min(Math.Max(v, 0), max); }
        static int Code(double v, double target) { return v == target ? 2 : target < v ? 1 : 0; }
        string Id() { return Interlocked.Increment(ref _msgId).ToString(); }
    }
}
