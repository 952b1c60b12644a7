/*
 * The driver's licence state. A trial runs for the given seconds from construction: isLicensed is
 * true during it and false after it, and onLicensed is raised when that changes. No key scheme is
 * known, so applyKey accepts no key: an entered key is noted on the console and licenses nothing.
 * Dispose stops the trial timer.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class LicenseKey : IDisposable
    {
        public Action onLicensed;
        private readonly object mLock = new object();
        private readonly string mModule;
        private readonly SOLNOTECTimer mTrial;
        private volatile bool mLicensed;
        private bool mDisposed;
        private string mID = string.Empty;

        public LicenseKey(Assembly assembly, int trialSeconds)
        {
            mModule = assembly?.GetName().Name;
            mLicensed = trialSeconds > 0;
            if (mLicensed) { mTrial = new SOLNOTECTimer(expire, trialSeconds, false, false); }
        }

        public bool isLicensed { get { return mLicensed; } }

        public void setID(string id)
        {
            mID = id ?? string.Empty;
        }

        /// <summary>
        /// Called on every apply; only a changed key that was applied is noted.
        /// </summary>
        public void applyKey(bool apply, bool changed, string key)
        {
            if (!apply || !changed) { return; }
            CrestronConsole.PrintLine(mModule + " " + mID + ": licence key not accepted; "
                + (isLicensed ? "trial running." : "trial expired."));
        }

        public void Dispose()
        {
            lock (mLock) { mDisposed = true; }
            mTrial?.Dispose();
        }

        private void expire()
        {
            lock (mLock)
            {
                if (mDisposed || !mLicensed) { return; }
                mLicensed = false;
            }
            CrestronConsole.PrintLine(mModule + " " + mID + ": trial expired.");
            onLicensed?.Invoke();
        }
    }
}
