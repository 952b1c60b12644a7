/*
 * The blind platform (Platform) on the host stand-in against the bridge stand-in, which runs
 * in-process on the driver's fixed ports 32100/32101 of 127.0.0.1 (so these run in the shared
 * collection). The host's part: link step, child setups (defaults), commands and property values.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Base;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.MotionBlinds.Platform;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;
using SOLNOTEC.Tests.Support;
using Stubs.Bridge;
using Xunit;
using static MotionBlinds.Tests.Reflect;

namespace MotionBlinds.Tests
{
    [Collection(Ports.Name)]
    public class PlatformTests
    {
        const string cRoller = "f0c77f1a2b3c0001", cRails = "f0c77f1a2b3c0002", cTop = "f0c77f1a2b3c0002#rtop", cBottom = "f0c77f1a2b3c0002#rbottom", cOneWay = "f0c77f1a2b3c0003";
        /// <summary>
        /// cLinkStep is the same step id as TestPlatform.LinkStep. cManaged names the platform
        /// property listing its managed shades, and cLateList names the saved item that collects
        /// ids of children set up in a run.
        /// </summary>
        const string cLinkStep = "972411980", cManaged = "972345611", cLateList = "972345709";

        /// <summary>
        /// Fails the test with the awaited state's name instead of returning false. The default is
        /// eight seconds because moves, polls and publishing happen asynchronously.
        /// </summary>
        static void Until(Func<bool> done, string what, int ms = 8000) { Assert.True(HostSide.until(done, ms), "timed out waiting for " + what); }

        /// <summary>The bridge stand-in (unless bridgeless), a data directory and the platform with the host's records of it.</summary>
        sealed class Rig : IDisposable
        {
            /// <summary>
            /// Null when the rig is built without a bridge, which is why Dispose uses ?. on it.
            /// </summary>
            public readonly StandInBridge bridge;
            /// <summary>
            /// A fresh directory per rig. make() reuses it, so a second platform starts from what
            /// the first one saved, and Dispose deletes it with its contents.
            /// </summary>
            public readonly string dir = Directory.CreateTempSubdirectory("platform").FullName;
            public Platform platform;
            /// <summary>
            /// Mirrors the platform's published children from SubControllersChanged. The added and
            /// removed queues keep every id across restarts, because make() clears only this map.
            /// </summary>
            public readonly ConcurrentDictionary<string, ConfigurableDriverEntity> children = new ConcurrentDictionary<string, ConfigurableDriverEntity>();
            public readonly ConcurrentQueue<string> added = new ConcurrentQueue<string>(), removed = new ConcurrentQueue<string>();

            public Rig(bool bridgeUp = true, bool debug = false)
            {
                // Sets MOTION_BROADCAST to loopback for the whole process before any platform is
                // made; it is never reset afterwards.
                Environment.SetEnvironmentVariable("MOTION_BROADCAST", "127.0.0.1");
                // Moves finish after 200 ms. A heartbeat only every ten minutes keeps unsolicited
                // heartbeats out of a test unless the test lowers heartbeatMs, as the offline test
                // does.
                if (bridgeUp) { bridge = new StandInBridge("127.0.0.1", MotionProtocol.cPort) { travelMs = 200, heartbeatMs = 600000 }; bridge.Start(); }
                make(debug);
            }

            /// <summary>
            /// Builds a new platform on the same directory. The caller must dispose the previous
            /// one first, as the reset test does, because the old platform's handler stays
            /// subscribed and would still write into children.
            /// </summary>
            public void make(bool debug = false)
            {
                platform = new Platform(new DriverControllerCreationArgs(dir), new DriverImplementationResources(new ConsoleComponentLogger(), new DriverInitLogger { DebugEnabled = debug }));
                children.Clear();
                platform.SubControllersChanged += (s, e) =>
                {
                    // Removals are handled before additions, so a child removed and re-added under
                    // the same id in one event ends up present.
                    foreach (string id in e.Removed) { removed.Enqueue(id); children.TryRemove(id, out _); }
                    foreach (ConfigurableDriverEntity c in e.Added) { added.Enqueue(c.ControllerId); children[c.ControllerId] = c; }
                };
            }

            /// <summary>
            /// Applies the key and address to the link step as the host does. Returns null when
            /// linking succeeds, otherwise errors keyed by the failing item.
            /// </summary>
            public ConfigurationItemErrors link(string key = "StandInUserKey16", string address = "127.0.0.1")
            {
                return HostSide.apply(platform.ConfigurationController, cLinkStep, CPLLCSDKPlatformStrings.addToken, key, CPLLCSDKPlatformStrings.addIP, address);
            }

            /// <summary>Links with good settings and applies every child's setup as the host does.</summary>
            public void linked(bool setup = true)
            {
                Assert.Null(link());
                Until(() => children.Count == 4, "four shades");
                // With setup false the children stay without their setups, which the reset test
                // relies on at both starts.
                if (setup) foreach (ConfigurableDriverEntity c in children.Values) Assert.Null(HostSide.defaults(c.ConfigurationController));
            }

            public ReflectedAttributeDriverEntity shade(string id) { return children[id].Entity; }
            /// <summary>
            /// Null when the shade has no such property, for example Tilt on a rail child.
            /// </summary>
            public string value(string id, string property) { return shade(id).PropertyValues.TryGetValue(property, out DriverEntityValue v) ? v.AsString() : null; }
            public bool run(string id, string command, string arg = null, long v = 0)
            {
                // A command with an argument gets it as a single long value under that name;
                // without one, no argument dictionary is passed.
                return shade(id).DoCommand(command, arg == null ? null : new Dictionary<string, DriverEntityValue> { { arg, new DriverEntityValue(v) } });
            }
            public SOLNOTECMotionBlinds motion { get { return (SOLNOTECMotionBlinds)get(platform, "motion"); } }

            public void Dispose()
            {
                // The platform goes first so its sockets and timers stop before the bridge goes
                // away; the directory is removed last.
                platform?.Dispose();
                bridge?.Dispose();
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Each row breaks one setting: a too-short key, an address with an octet over 255, a key
        /// the bridge rejects, and good settings with no bridge running, which is reported on the
        /// address item.
        /// </summary>
        [Theory]
        [InlineData("short", "127.0.0.1", true, CPLLCSDKPlatformStrings.addToken)]
        [InlineData("StandInUserKey16", "127.0.0.300", true, CPLLCSDKPlatformStrings.addIP)]
        [InlineData("WrongUserKey0016", "127.0.0.1", true, CPLLCSDKPlatformStrings.addToken)]
        [InlineData("StandInUserKey16", "127.0.0.1", false, CPLLCSDKPlatformStrings.addIP)]
        public void Setup_reports_each_bad_setting_on_its_item(string key, string address, bool bridgeUp, string item)
        {
            using (Rig r = new Rig(bridgeUp))
            {
                ConfigurationItemErrors errors = r.link(key, address);

                Assert.NotNull(errors);
                // Exactly one item carries an error, and the summary message is that item's text.
                Assert.Equal(new[] { item }, errors.ItemErrors.Keys);
                Assert.Equal(errors.ItemErrors[item], errors.Message);
                // A pause so that a late publish would show; none may appear after a failed link.
                Thread.Sleep(500);
                Assert.Empty(r.children);
            }
        }

        [Fact]
        public void Every_motor_becomes_a_managed_shade_and_the_reset_check_rebuilds_those_configured_before_but_not_now()
        {
            using (Rig r = new Rig())
            {
                // Linked without setups, so only the defaults applied below mark children as
                // configured in this run.
                r.linked(false);
                // Ordinal order: 0001 first, then 0002#rbottom before 0002#rtop because b sorts
                // before t, then 0003.
                Assert.Equal(new[] { cRoller, cBottom, cTop, cOneWay }, r.children.Keys.OrderBy(k => k, StringComparer.Ordinal));
                // The managed property maps each child id to a record holding at least its
                // UxCategory and Name.
                IDictionary<string, DriverEntityValue> managed = (IDictionary<string, DriverEntityValue>)r.platform.PropertyValues[cManaged].Value;
                Assert.Equal(r.children.Keys.OrderBy(k => k), managed.Keys.OrderBy(k => k));
                IDictionary<string, DriverEntityValue> top = (IDictionary<string, DriverEntityValue>)managed[cTop].Value;
                Assert.Equal(("Shade", "TopBottom 0002 T"), (top["UxCategory"].AsString(), top["Name"].AsString()));
                Assert.Equal(new[] { "Is Online", "Move State", "Position", "Status", "Tilt" }, r.shade(cRoller).PropertyValues.Keys.OrderBy(k => k));
                Assert.DoesNotContain("Tilt", r.shade(cTop).PropertyValues.Keys);

                // The roller's and the one-way motor's setups are applied in this run only; their ids
                // go to the saved late list.
                Assert.Null(HostSide.defaults(r.children[cRoller].ConfigurationController));
                Assert.Null(HostSide.defaults(r.children[cOneWay].ConfigurationController));
                CPLLCIO io = (CPLLCIO)get(r.platform, "Integrator");
                // Polled, since the list need not be written yet when defaults returns. Contains
                // checks the saved string, not parsed ids.
                Until(() => io.getSaved(cLateList, string.Empty).Contains(cRoller) && io.getSaved(cLateList, string.Empty).Contains(cOneWay), "the late list");
                r.platform.Dispose();

                // Next start: no child gets its setup, and the check rebuilds only those two.
                r.make();
                r.linked(false);
                ReflectedAttributeDriverEntity before = r.shade(cRoller), top2 = r.shade(cTop);
                // Drains the removals from the restart so that only those made by checkReset are
                // compared.
                while (r.removed.TryDequeue(out _)) { }
                // Called directly through reflection instead of waiting for the platform to run
                // it.
                call(r.platform, "checkReset");
                // Only the two children set up in the last run but not in this one are rebuilt;
                // the rail children, never set up, are left alone.
                Assert.Equal(new[] { cRoller, cOneWay }.OrderBy(k => k, StringComparer.Ordinal), r.removed.OrderBy(k => k, StringComparer.Ordinal));
                Assert.NotSame(before, r.shade(cRoller));
                // The rebuilt roller is a new entity and the old one is disposed, while the top
                // rail keeps its instance.
                Assert.True(before.IsDisposed);
                Assert.Same(top2, r.shade(cTop));
                Until(() => r.shade(cRoller).PropertyValues.ContainsKey("Move State"), "a native shade again");
                Assert.Equal("Shade", ((IDictionary<string, DriverEntityValue>)((IDictionary<string, DriverEntityValue>)r.platform.PropertyValues[cManaged].Value)[cRoller].Value)["UxCategory"].AsString());
            }
        }

        [Fact]
        public void Host_commands_move_the_motors_and_replies_and_pushes_reach_the_shade()
        {
            using (Rig r = new Rig())
            {
                r.linked();
                StandInBridge.Motor m = r.bridge.motor(cRoller);

                // Host percent and motor position run in opposite directions: Set Position 30
                // drives the motor to 70. The shade reads 30 back once the 200 ms move ends and
                // Move State is stopped.
                Assert.True(r.run(cRoller, "Set Position", "position", 30));
                Until(() => m.position == 70 && r.value(cRoller, "Position") == "30" && r.value(cRoller, "Move State") == "stopped", "position 30");
                // Tilt is a percent of a 180-degree range, so 25 percent gives angle 45.
                Assert.True(r.run(cRoller, "Set Tilt", "tilt", 25));
                Until(() => m.angle == 45 && r.value(cRoller, "Tilt") == "25", "tilt 25");
                // The favourite stores the motor's current position, 70.
                Assert.True(r.run(cRoller, "saveToFavorite"));
                Until(() => m.favorite == 70, "favourite saved");
                Assert.True(r.run(cRoller, "Open"));
                Until(() => r.value(cRoller, "Move State") == "opened" && r.value(cRoller, "Position") == "100", "opened");
                Assert.True(r.run(cRoller, "setToFavorite"));
                Until(() => m.position == 70 && r.value(cRoller, "Position") == "30", "at the favourite");
                // A jog closes by five motor units, from 70 to 75, which the shade shows as 25.
                Assert.True(r.run(cRoller, "Jog Close"));
                Until(() => m.position == 75 && r.value(cRoller, "Position") == "25", "jogged");

                Assert.True(r.run(cTop, "Close"));
                // Closing the top rail stops it at motor 60, where the bottom rail sits, so the
                // top child shows 40 rather than 0.
                Until(() => r.bridge.motor(cRails).top == 60 && r.value(cTop, "Position") == "40", "top rail at the bottom rail");
                Assert.True(r.run(cOneWay, "Close"));
                Until(() => r.bridge.motor(cOneWay).position == 100, "one-way motor closed");
                // The one-way motor accepted Close but refuses a position command.
                Assert.False(r.run(cOneWay, "Set Position", "position", 50));
            }
        }

        [Fact]
        public void Polls_reach_the_shade_a_silent_bridge_shows_it_offline_and_a_heartbeat_brings_it_back()
        {
            using (Rig r = new Rig())
            {
                r.linked();
                StandInBridge.Motor m = r.bridge.motor(cRoller);
                m.position = m.target = 90; m.angle = m.targetAngle = 180;
                // Runs the driver's poll at once instead of waiting for its interval.
                call(r.motion, "PollStatus");
                Until(() => r.value(cRoller, "Position") == "10" && r.value(cRoller, "Tilt") == "100", "polled state");

                r.bridge.silent = true;
                IDictionary bridges = (IDictionary)get(r.motion, "_bridges");
                for (int i = 0; i < SOLNOTECMotionBlinds.cMisses; i++)
                {
                    // Each round backdates every bridge's last-heard time by an hour and runs the
                    // liveness check. cMisses rounds in all are enough to mark the bridge down.
                    foreach (object b in bridges.Values) b.GetType().GetField("last").SetValue(b, DateTime.UtcNow.AddHours(-1));
                    call(r.motion, "CheckLive");
                }
                Until(() => r.children.Keys.All(id => r.value(id, "Is Online") == "false" && r.value(id, "Status") == "Offline"), "offline");

                r.bridge.heartbeatMs = 100;
                r.bridge.silent = false;
                Until(() => r.children.Keys.All(id => r.value(id, "Is Online") == "true" && r.value(id, "Status") == ""), "back online");
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Debug_from_the_host_flag_or_a_file_flag_logs_platform_driver_and_children(bool host)
        {
            // Console output is swapped for a synchronized capture and restored in finally, so
            // later tests keep the real console.
            TextWriter console = Console.Out;
            StringWriter captured = new StringWriter();
            TextWriter sync = TextWriter.Synchronized(captured);
            // The synchronized writer locks on itself, so reading under that lock sees whole writes.
            string text() { lock (sync) return captured.ToString(); }
            // A fresh flag folder, named to the driver through DEBUG_FLAG_FOLDER and removed again
            // in finally.
            string flags = Directory.CreateTempSubdirectory("flags").FullName;
            Environment.SetEnvironmentVariable("DEBUG_FLAG_FOLDER", flags);
            Console.SetOut(sync);
            try
            {
                using (Rig r = new Rig(true, host))
                {
                    r.linked();
                    // With the host flag set, the link is logged; with it clear, nothing is logged
                    // until the flag file appears.
                    Assert.Equal(host, text().Contains("Platform : link"));
                    if (!host)
                    {
                        // An empty file named 0.log in the flag folder turns development mode on
                        // while the platform is running.
                        File.WriteAllText(Path.Combine(flags, "0.log"), "");
                        Until(() => (bool)get(r.platform, "SOLNOTECDevelopmentMode"), "debug on");
                    }
                    Assert.True(r.run(cRoller, "Close"));
                    Until(() => r.value(cRoller, "Move State") == "closed", "closed");
                    // One close produces lines from the platform, from the driver's send and from
                    // the child's command handler; the roller's name is Venetian 0001.
                    string log = text();
                    Assert.Contains("MotionBlinds Platform : update " + cRoller, log);
                    Assert.Contains("MotionBlinds Send: blind=" + cRoller, log);
                    Assert.Contains("MotionBlinds Shade.command() for Venetian 0001 - Close", log);
                }
            }
            finally
            {
                Console.SetOut(console);
                Environment.SetEnvironmentVariable("DEBUG_FLAG_FOLDER", null);
                Directory.Delete(flags, true);
            }
        }

        [Fact]
        public void After_the_trial_updates_stop_commands_are_refused_and_the_shades_show_the_licence_error()
        {
            using (Rig r = new Rig())
            {
                r.linked();
                Assert.True(r.run(cRoller, "Set Position", "position", 40));
                Until(() => r.value(cRoller, "Position") == "40", "an update during the trial");

                // A one-second trial, wired as establishLicense wires the platform's own key.
                ((LicenseKey)get(r.platform, "PlatformKey")).Dispose();
                r.platform.GetType().GetProperty("PlatformKey", cAny).SetValue(r.platform, new LicenseKey(typeof(Platform).Assembly, 1));
                call(r.platform, "establishLicense");
                // Once the one-second trial lapses, every child shows License Expired and goes
                // offline.
                Until(() => r.children.Keys.All(id => r.value(id, "Status") == "License Expired" && r.value(id, "Is Online") == "false"), "licence error");

                Assert.False(r.run(cRoller, "Open"));
                StandInBridge.Motor m = r.bridge.motor(cRoller);
                // The motor is moved and polled: the driver's record follows it (motor 0 gives
                // 1.0), while the shade keeps 40, so unlicensed updates stop between driver and
                // shade.
                m.position = m.target = 0;
                call(r.motion, "PollStatus");
                Thread.Sleep(500);
                Assert.Equal(1.0, r.motion.blinds.Single(b => b.ID == cRoller).position);
                Assert.Equal("40", r.value(cRoller, "Position"));
            }
        }

        [Fact]
        public void Dispose_stops_sockets_pollers_timers_and_children()
        {
            using (Rig r = new Rig())
            {
                r.linked();
                SOLNOTECMotionBlinds motion = r.motion;
                // Private sockets and timers of the driver and platform, captured by reflection
                // before they are released.
                SOLNOTECUdp listener = (SOLNOTECUdp)get(motion, "_listener"), sender = (SOLNOTECUdp)get(motion, "_sender");
                SOLNOTECTimer online = (SOLNOTECTimer)get(r.platform, "onlineTimer"), reset = (SOLNOTECTimer)get(r.platform, "resetTimer");
                List<ReflectedAttributeDriverEntity> shades = r.children.Values.Select(c => c.Entity).ToList();
                Assert.True(listener.IsRunning && sender.IsRunning && reset != null);

                r.platform.Dispose();

                Assert.False(listener.IsRunning || sender.IsRunning);
                Assert.Null(get(motion, "_livePolling"));
                Assert.Null(get(motion, "_statusPolling"));
                // SOLNOTECPolling keeps a static list of live pollers; none may remain scoped to
                // the disposed platform.
                IEnumerable live = (IEnumerable)typeof(SOLNOTECPolling).GetField("sLive", cAny).GetValue(null);
                Assert.DoesNotContain(live.Cast<SOLNOTECPolling>(), p => ReferenceEquals(p.scope, r.platform));
                // Both timers' private _disposed flags must be set.
                Assert.True((bool)get(online, "_disposed") && (bool)get(reset, "_disposed"));
                Assert.All(shades, s => Assert.True(s.IsDisposed));
            }
        }
    }
}
