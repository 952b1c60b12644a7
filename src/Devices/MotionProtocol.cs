/*
 * Builds and reads the bridge's JSON messages and classifies devices by their type codes. Requests
 * are compact single-line JSON with a msgID from msgId, which keeps ids increasing across threads
 * through a static lock. Incoming text passes through parse, and field values through number or
 * text, which accept numbers either as JSON numbers or as strings. isKey and accessToken produce
 * the AccessToken that goes into readDevice and writeDevice.
 */
using System;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>Wire-level constants and helpers. ASCII JSON over UDP.</summary>
    public static class MotionProtocol
    {
        public const int cPort = 32100;
        public const int cPushPort = 32101;
        public const string cGroup = "238.0.0.18";
        /// <summary>
        /// Device type codes are compared by exact string equality, so reports must carry them in
        /// exactly this form.
        /// </summary>
        public const string cBridge1 = "02000001";
        public const string cBridge2 = "02000002";
        public const string cBlind = "10000000";
        public const string cTopDownBottomUp = "10000001";
        public const string cDoubleRoller = "10000002";
        public const string cSunBlind = "10000011";
        public const string cWiFiCurtain = "22000000";
        public const string cWiFiBlind = "22000002";
        public const string cWiFiGate = "22000005";
        /// <summary>
        /// Operation codes sent as the value of operation or of a rail key in writeDevice data.
        /// </summary>
        public const int cClose = 0;
        public const int cOpen = 1;
        public const int cStop = 2;
        public const int cQuery = 5;
        public const int cJogUp = 7;
        public const int cJogDown = 8;
        public const int cSaveFavorite = 11;
        public const int cGoFavorite = 12;
        /// <summary>
        /// The last id handed out, shared by all callers under sMsgLock.
        /// </summary>
        private static long sLastMsgId;
        private static readonly object sMsgLock = new object();

        /// <summary>Multicast discovery datagram. Honored by bridges only.</summary>
        public static string getDeviceList()
        {
            JObject o = new JObject();
            o.Add("msgType", "GetDeviceList");
            o.Add("msgID", msgId());
            return o.ToString(Formatting.None);
        }

        /// <summary>Bridge readDevice request.</summary>
        public static string readDevice(string mac, string deviceType, string accessToken)
        {
            JObject o = new JObject();
            o.Add("msgType", "ReadDevice");
            o.Add("mac", mac);
            o.Add("deviceType", deviceType);
            o.Add("AccessToken", accessToken);
            o.Add("msgID", msgId());
            return o.ToString(Formatting.None);
        }

        /// <summary>Bridge writeDevice request. data carries commands.</summary>
        public static string writeDevice(string mac, string deviceType, string accessToken, JObject data)
        {
            JObject o = new JObject();
            o.Add("msgType", "WriteDevice");
            o.Add("mac", mac);
            o.Add("deviceType", deviceType);
            o.Add("AccessToken", accessToken);
            o.Add("msgID", msgId());
            o.Add("data", data);
            return o.ToString(Formatting.None);
        }

        /// <summary>
        /// Strictly increasing message ids. Ids are built from the current
        /// UTC time and bumped by one when the time gives no larger value.
        /// </summary>
        public static string msgId()
        {
            lock (sMsgLock)
            {
                // The current UTC time down to the minute, as a ten-digit number. A second request
                // in the same minute, or after the clock goes back, gets the last id plus one, so
                // under heavy traffic ids can run ahead of the clock.
                long t = long.Parse(DateTime.UtcNow.ToString("yyMMddHHmm", CultureInfo.InvariantCulture),
                    CultureInfo.InvariantCulture);
                if (t > sLastMsgId) { sLastMsgId = t; }
                else { sLastMsgId++; }
                return sLastMsgId.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Parses JSON defensively. Returns null on any failure.</summary>
        public static JObject parse(string text)
        {
            try
            {
                // Anything whose first non-space character is not '{' is rejected without parsing,
                // so JSON arrays and plain values also give null.
                string s = (text ?? string.Empty).Trim();
                if (s.Length == 0 || s[0] != '{') { return null; }
                return JObject.Parse(s);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Renders a JSON token regardless of its actual JSON type.</summary>
        public static string text(JToken t)
        {
            // Strings come back unquoted, while numbers, booleans and objects come back as compact
            // JSON text.
            if (t == null || t.Type == JTokenType.Null) { return null; }
            if (t.Type == JTokenType.String) { return (string)t; }
            return t.ToString(Formatting.None);
        }

        /// <summary>
        /// Reads an integer from a JSON number or a numeric string. Anything else gives null,
        /// including booleans and strings such as "12.5".
        /// </summary>
        public static int? number(JToken t)
        {
            if (t == null) { return null; }
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float)
            {
                // Fractions are rounded with Math.Round's default round-to-even rule, so 2.5 gives
                // 2 and 3.5 gives 4.
                return (int)Math.Round(t.ToObject<double>());
            }
            int n;
            if (t.Type == JTokenType.String
                && int.TryParse((string)t, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                return n;
            }
            return null;
        }

        /// <summary>A usable key is 16 single-byte characters.</summary>
        public static bool isKey(string key)
        {
            // Both checks use the trimmed key. A non-ASCII character pushes the UTF-8 byte count
            // past 16 even when there are 16 characters.
            return key != null && key.Trim().Length == 16
                && Encoding.UTF8.GetByteCount(key.Trim()) == 16;
        }

        /// <summary>
        /// Returns null unless the key passes isKey and the token is exactly 16 UTF-8 bytes; unlike
        /// the key, the token is not trimmed. Both byte arrays go to SOLNOTECAesEcb.encrypt, and
        /// SOLNOTECCopy.ToHex renders the result.
        /// </summary>
        public static string accessToken(string token, string key)
        {
            if (token == null || !isKey(key)) { return null; }
            byte[] data = Encoding.UTF8.GetBytes(token);
            if (data.Length != 16) { return null; }
            return SOLNOTECCopy.ToHex(SOLNOTECAesEcb.encrypt(Encoding.UTF8.GetBytes(key.Trim()), data, false), true, string.Empty);
        }

        public static bool isBridge(string deviceType)
        {
            return deviceType == MotionProtocol.cBridge1 || deviceType == MotionProtocol.cBridge2;
        }

        /// <summary>
        /// The two-rail codes count as motors, while the gateway code is neither a bridge nor a
        /// motor here.
        /// </summary>
        public static bool isMotor(string deviceType)
        {
            return deviceType == MotionProtocol.cBlind || deviceType == MotionProtocol.cWiFiCurtain
                || deviceType == MotionProtocol.cTopDownBottomUp || deviceType == MotionProtocol.cDoubleRoller
                || deviceType == MotionProtocol.cSunBlind || deviceType == MotionProtocol.cWiFiBlind;
        }

        /// <summary>
        /// Types not listed, such as 16 or 18 to 20, fall back to "Blind".
        /// </summary>
        public static string typeName(int type)
        {
            switch (type)
            {
                case 1: return "Roller";
                case 2: return "Roman";
                case 3: return "Double";
                case 4: return "Venetian";
                case 5: return "Vertical";
                case 6: return "Vertical";
                case 7: return "Curtain";
                case 8: return "CurtTrackL";
                case 9: return "CurtTrackR";
                case 10: return "CurtAway";
                case 11: return "VerticalW";
                case 12: return "Curtain";
                case 13: return "Curtain";
                case 14: return "Curtain";
                case 15: return "Honeycomb";
                case 17: return "TopBottom";
                case 21: return "Venetian";
                case 22: return "Awning";
                case 24: return "RollerS";
                case 26: return "DrapeRod";
                case 27: return "DrapeRodI";
                case 28: return "Venetian";
                case 29: return "Venetian";
                case 40: return "CurtBrL";
                case 43: return "ZebraL";
                case 44: return "ZebraF";
                case 57: return "GateOpen";
                case 60: return "VertiralV";
                default: return "Blind";
            }
        }

        public static bool isCurtain(int type, string deviceType)
        {
            // Blind types 12, 13 and 14, or the WiFi curtain device type, count as curtains.
            return type == 12 || type == 13 || type == 14
                || deviceType == MotionProtocol.cWiFiCurtain;
        }

        public static bool hasTilt(int type, string deviceType)
        {
            // The WiFi blind device type tilts whatever its blind type is.
            if (deviceType == MotionProtocol.cWiFiBlind) { return true; }
            switch (type)
            {
                case 2:
                case 5:
                case 11:
                case 15:
                case 21:
                case 22:
                case 28:
                case 29:
                case 60:
                    return true;
                default:
                    return false;
            }
        }

        public static int maxAngle(int type, string deviceType)
        {
            // Gives 90 for the WiFi blind device type or blind type 5, and 180 otherwise;
            // MotionBlind scales tilt fractions by this value.
            return (deviceType == MotionProtocol.cWiFiBlind || type == 5) ? 90 : 180;
        }
    }
}
