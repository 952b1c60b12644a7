/*
 * Decides whether debug logging is on and reports changes. Logging is on when the switch is
 * created with atStart, when the optional alsoOn callback returns true, or when either of two file
 * flags is set, and once on, the logger is started. Start must run after alsoOn is assigned,
 * because it creates the flags and adds a poll only when alsoOn is set; the poll re-evaluates
 * whenever the callback's result changes. Dispose stops the poll, the flags and the logger, and
 * mDisposed makes any later callback do nothing.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        /// <summary>
        /// Read by poll; it must be set before Start to take effect.
        /// </summary>
        public Func<bool> alsoOn;
        private bool mIsOn;
        private SOLNOTECLogger mLogger = new SOLNOTECLogger();
        private Assembly mAssembly;
        private string mModule;
        private string mDriverVersion = "unknown";
        /// <summary>
        /// The atStart setting. While it is true, the switch stays on whatever the flags say.
        /// </summary>
        private bool mStart;
        private readonly object mLock = new object();
        private SOLNOTECFileFlag mLog;
        private SOLNOTECFileFlag mLog0;
        private SOLNOTECPolling mPoll;
        /// <summary>
        /// The last alsoOn result; evaluate runs only when it changes.
        /// </summary>
        private bool mPollOn;
        private bool mDisposed;

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            mAssembly = assembly;
            mModule = module;
            mStart = atStart;
            setIsOn(atStart);
            if (isOn) { startLogger(); }
        }

        public SOLNOTECLogger Logger { get { return mLogger; } }

        private void setLogger(SOLNOTECLogger v)
        {
            mLogger = v;
        }

        public bool isOn { get { return mIsOn; } }

        private void setIsOn(bool v)
        {
            mIsOn = v;
        }

        public string driverVersion { get { return mDriverVersion; } }

        private void setDriverVersion(string v)
        {
            mDriverVersion = v;
        }

        public void Dispose()
        {
            onConsole?.Invoke("SOLNOTEC writing debug before disposing");
            mDisposed = true;
            mPoll?.Dispose();
            mLog?.Dispose();
            mLog0?.Dispose();
            Logger?.Stop();
        }

        public void Start()
        {
            string name = mAssembly.GetName().Name;
            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(mAssembly));
            // An empty version from the license files is shown as "unknown".
            if (driverVersion == string.Empty) { setDriverVersion("unknown"); }
            onConsole?.Invoke("SOLNOTEC starting debug with " + name);
            if (mStart)
            {
                CrestronConsole.PrintLine(mModule + " " + driverVersion + " debug started from setting.");
            }
            // One flag is named after the assembly and the other "0", and either one being set
            // turns debug on.
            mLog = new SOLNOTECFileFlag("log", name);
            mLog0 = new SOLNOTECFileFlag("log", "0");
            foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] { mLog, mLog0 })
            {
                flag.onException = new Action<string, Exception>(flagException);
                flag.onChanged = new Action<bool>(evaluate);
                flag.Start();
            }
            if (alsoOn == null) { return; }
            mPoll = new SOLNOTECPolling();
            mPoll.lowPriority = false;
            mPoll.onException = new Action<string, Exception>(pollException);
            mPoll.onTimedout = new Action(poll);
            mPoll.Start(30);
            // Called once right away, so the initial alsoOn result applies without waiting for the
            // first timeout.
            poll();
        }

        private void poll()
        {
            if (mDisposed) { return; }
            bool o = false;
            // A callback that throws is reported and counted as false.
            try { o = alsoOn?.Invoke() ?? false; }
            catch (Exception e) { onException?.Invoke("debug-also-on evaluation failed", e); }
            if (o == mPollOn) { return; }
            mPollOn = o;
            evaluate();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void evaluate()
        {
            onConsole?.Invoke("debug switch evaluating");
            if (mDisposed) { return; }
            bool on;
            lock (mLock)
            {
                // For example, with atStart false, alsoOn false and only the "0" flag set, on is
                // true.
                on = (!mStart && !mPollOn) ? ((mLog?.isSet ?? false) || (mLog0?.isSet ?? false)) : true;
                // The printing, the logger start and onChanged happen only on a real change, and
                // onChanged is raised after the lock is released.
                if (on == this.isOn) { return; }
                CrestronConsole.PrintLine(mModule + " " + driverVersion
                    + " .cfg debug " + (on ? "ON" : "OFF"));
                setIsOn(on);
                if (on) { startLogger(); }
            }
            onChanged?.Invoke(on);
        }

        private void startLogger()
        {
            Logger.Start();
            // When no display sink is set, logger messages are printed to the console with the
            // module name in front, through printMessage.
            if (Logger.displayMessage == null)
            {
                Logger.displayMessage = new Action<string>(printMessage);
            }
        }

        private void flagException(string m, Exception e) { onException?.Invoke(m, e);  }

        /// <summary>
        /// Adapter whose change callback ignores the flag's value and re-evaluates all inputs.
        /// </summary>
        private void evaluate(bool b) { evaluate();  }

        private void pollException(string m, Exception e) { onException?.Invoke(m, e);  }

        private void printMessage(string t) { CrestronConsole.PrintLine(mModule + " " + t);  }
    }
}
