/*
 * Caches the control system's firmware version, read through the console "soaprequest getversion"
 * command, and compares it against a required major and minor. Each public call takes sLock and
 * calls fetch, which returns at once when a version is already stored. Failed reads are retried on
 * every call at first, and are then throttled.
 */
using System;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    /// <summary>Control system firmware version, fetched once and then kept.</summary>
    public static class SOLNOTECHomeVersion
    {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        private static readonly object sLock = new object();
        private static string sVersion = string.Empty;
        private static int sMajor;
        private static int sMinor;
        private static int sSoapAttempts;
        private static int sSoapRetryAt;

        public static string version()
        {
            onConsole?.Invoke("requesting version");
            // Returns an empty string until a read succeeds.
            lock (sLock) { fetch(); return sVersion; }
        }

        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke(string.Format("version is at least {0}.{1}", major, minor));
            lock (sLock)
            {
                fetch();
                // While no version is known, the caller's unknown value is returned. Otherwise the
                // major number decides and the minor breaks ties, so a stored 2.8 meets
                // atLeast(2,5) and atLeast(1,9) but not atLeast(2,9) or atLeast(3,0).
                if (sVersion == string.Empty) { return unknown; }
                return sMajor > major
                    || (sMajor == major && sMinor >= minor);
            }
        }

        private static void fetch()
        {
            if (sVersion != string.Empty) { return; }
            // After three attempts, further ones run at most once every 60000 milliseconds of
            // TickCount. Every attempt raises the counter, whether it succeeds or not.
            if (sSoapAttempts >= 3 && Environment.TickCount - sSoapRetryAt < 60000) { return; }
            sSoapAttempts++;
            sSoapRetryAt = Environment.TickCount;
            onConsole?.Invoke(string.Format("SOAP version fetch {0}", sSoapAttempts));
            try
            {
                string body = string.Empty;
                // The console response is written into body, and any exception goes to
                // onException.
                bool sent = CrestronConsole.SendControlSystemCommand("soaprequest getversion", ref body);
                Match m = parseSoap(body);
                onConsole?.Invoke(string.Format("SOAP request {0}, parsed {1}", sent, m.Success));
                if (m.Success)
                {
                    sMajor = int.Parse(m.Groups[2].Value);
                    sMinor = int.Parse(m.Groups[3].Value);
                    sVersion = m.Groups[1].Value;
                }
            }
            catch (Exception e) { onException?.Invoke("fetching home version failed", e); }
        }

        /// <summary>
        /// Accepts either SOAP body prefix. MD_Version must follow the body tag, with only
        /// whitespace between, and hold four dot-separated numbers: all as group 1, the first two as
        /// groups 2 and 3. Returns Match.Empty when neither form matches, which includes a null body.
        /// </summary>
        private static Match parseSoap(string b)
        {
            onConsole?.Invoke("parsing soap version");
            foreach (string open in new string[]
            {
                "<SOAP-ENV:Body>", "<soapenv:Body>"
            })
            {
                Match m = Regex.Match(b  ?? string.Empty,
                    Regex.Escape(open) + @"\s*<MD_Version>\s*(([0-9]+)\.([0-9]+)\.[0-9]+\.[0-9]+)");
                if (m.Success) { return m; }
            }
            return Match.Empty;
        }
    }
}
