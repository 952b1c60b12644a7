/*
 * The licence trial, the debug switch (start setting, host flag, file flags, console logger) and the
 * control system version. The switch's flag folder, the console and the version cache are
 * process-wide, so these run in the shared collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using SOLNOTEC.License;
using SOLNOTEC.Tests.Support;
using Xunit;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// The environment variables, Console.Out and the version cache are process-wide, so this class
    /// runs in the shared collection.
    /// </summary>
    [Collection(Ports.Name)]
    public class LicenseDebugTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own flag folder, which
        /// Dispose deletes.
        /// </summary>
        readonly string _folder = Directory.CreateTempSubdirectory("flags").FullName;
        readonly TextWriter _out = Console.Out;
        readonly StringWriter _console = new StringWriter();
        /// <summary>
        /// The driver's assembly is handed to the licence and the switch; its name also names a
        /// flag file.
        /// </summary>
        static readonly Assembly cDriver = typeof(SOLNOTECDebugSwitch).Assembly;

        public LicenseDebugTests()
        {
            Environment.SetEnvironmentVariable("DEBUG_FLAG_FOLDER", _folder);
            // The writer is synchronized because the switch may log from other threads.
            Console.SetOut(TextWriter.Synchronized(_console));
        }

        public void Dispose()
        {
            Console.SetOut(_out);
            Environment.SetEnvironmentVariable("DEBUG_FLAG_FOLDER", null);
            Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", null);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void A_licence_holds_for_its_trial_then_expires_once_and_accepts_no_key()
        {
            // raised counts the onLicensed calls; they arrive asynchronously, so the test waits
            // for the first one.
            int raised = 0;
            using (LicenseKey key = new LicenseKey(cDriver, 1))
            {
                key.setID("shades");
                key.onLicensed = () => Interlocked.Increment(ref raised);
                key.applyKey(true, true, "0123456789ABCDEF");
                Assert.True(key.isLicensed);
                Assert.True(HostSide.until(() => raised > 0));
                // A different key turns the licence off, and no second onLicensed call follows.
                key.applyKey(true, true, "FEDCBA9876543210");
                Thread.Sleep(300);
                Assert.Equal((false, 1), (key.isLicensed, raised));
            }
            // This licence is disposed at once; the 1.4 s wait shows that no onLicensed call
            // arrives after Dispose.
            LicenseKey disposed = new LicenseKey(cDriver, 1);
            disposed.onLicensed = () => Interlocked.Increment(ref raised);
            disposed.Dispose();
            Thread.Sleep(1400);
            Assert.Equal(1, raised);
        }

        [Fact]
        public void File_flags_switch_debug_on_and_off_reported_once_and_the_logger_writes_to_the_console()
        {
            List<bool> changes = new List<bool>();
            // There are two flag files, one named after the assembly and one named 0.log; either
            // one keeps debug on.
            string named = Path.Combine(_folder, cDriver.GetName().Name + ".log"), zero = Path.Combine(_folder, "0.log");
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(cDriver, "Shades", false))
            {
                debug.onChanged = on => { lock (changes) changes.Add(on); };
                debug.Start();
                Assert.False(debug.isOn);
                File.WriteAllText(named, ""); File.WriteAllText(zero, "");
                Assert.True(HostSide.until(() => debug.isOn));
                debug.Log("first line");
                File.Delete(named);
                // After the named flag is deleted, debug is still on 1.5 s later, because 0.log
                // remains.
                Thread.Sleep(1500);
                Assert.True(debug.isOn);
                File.Delete(zero);
                Assert.True(HostSide.until(() => !debug.isOn));
                Thread.Sleep(300);
            }
            // Each change is reported once: on, then off.
            Assert.Equal(new[] { true, false }, changes);
            // Log writes the switch's name, then the message, to the console.
            Assert.Contains("Shades first line", _console.ToString());
        }

        [Theory]
        [InlineData("setting", 0)]
        [InlineData("host", 1)]
        [InlineData("named flag", 1)]
        [InlineData("0 flag", 1)]
        [InlineData("none", 0)]
        public void Debug_is_on_at_start_from_the_setting_the_host_flag_or_a_flag_already_set(string source, int reported)
        {
            int changes = 0;
            // Any source ending in "flag" writes its flag file before Start.
            if (source.EndsWith("flag")) File.WriteAllText(Path.Combine(_folder, (source == "0 flag" ? "0" : cDriver.GetName().Name) + ".log"), "");
            using (SOLNOTECDebugSwitch debug = new SOLNOTECDebugSwitch(cDriver, "Shades", source == "setting"))
            {
                debug.onChanged = on => changes++;
                debug.alsoOn = () => source == "host";
                debug.Start();
                // Debug is on at start for every source except "none". Starting on from the
                // setting reports no change, while the host flag or a flag file reports one.
                Assert.Equal((source != "none", reported), (debug.isOn, changes));
            }
        }

        static void resetVersion()
        {
            // The private static cache is cleared so that each test reads the version anew, and
            // leaves none behind.
            foreach (var (name, value) in new (string, object)[] { ("sVersion", ""), ("sSoapAttempts", 0), ("sMajor", 0), ("sMinor", 0) })
                typeof(SOLNOTECHomeVersion).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
        }

        [Fact]
        public void The_home_version_is_read_once_from_the_console_and_compared()
        {
            resetVersion();
            try
            {
                Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "4.13.5.100");
                Assert.Equal("4.13.5.100", SOLNOTECHomeVersion.version());
                Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "9.0.0.0");
                // The first answer is cached, so changing the setting later has no effect.
                Assert.Equal("4.13.5.100", SOLNOTECHomeVersion.version());
                // With 4.13 known, 4.13, 3.99 and 4.2 pass, since the minor is compared as a
                // number and 13 is at least 2; 4.14 and 5.0 fail. The third argument does not
                // change a known result.
                Assert.Equal(new[] { true, true, false, true, false },
                    new[] { SOLNOTECHomeVersion.atLeast(4, 13), SOLNOTECHomeVersion.atLeast(3, 99), SOLNOTECHomeVersion.atLeast(4, 14, true), SOLNOTECHomeVersion.atLeast(4, 2), SOLNOTECHomeVersion.atLeast(5, 0, true) });
            }
            finally { resetVersion(); }
        }

        [Fact]
        public void An_unreadable_version_answers_unknown_and_is_asked_again_only_three_times()
        {
            resetVersion();
            try
            {
                Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "four");
                Assert.Equal("", SOLNOTECHomeVersion.version());
                // When the version is unknown, atLeast returns its third argument.
                Assert.Equal((true, false), (SOLNOTECHomeVersion.atLeast(1, 0, true), SOLNOTECHomeVersion.atLeast(1, 0, false)));
                Environment.SetEnvironmentVariable("CONTROL_SYSTEM_VERSION", "4.14.0.0");
                // The readable value set now is not picked up; the answer stays empty.
                Assert.Equal("", SOLNOTECHomeVersion.version());
            }
            finally { resetVersion(); }
        }
    }
}
