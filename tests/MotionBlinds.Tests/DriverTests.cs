/*
 * The blind driver (SOLNOTECMotionBlinds) against the bridge stand-in, started in-process on a free
 * port of 127.0.0.1, with the driver's broadcast pointed there through MOTION_BROADCAST.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Tests.Support;
using Stubs.Bridge;
using Xunit;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// The Ports collection runs these tests one at a time alongside the other classes that share
    /// process-wide state, such as MOTION_BROADCAST and free ports.
    /// </summary>
    [Collection(Ports.Name)]
    public class DriverTests
    {
        const string cRoller = "f0c77f1a2b3c0001", cRails = "f0c77f1a2b3c0002", cOneWay = "f0c77f1a2b3c0003";

        /// <summary>A started stand-in and a driver aimed at it; Link is left to the test.</summary>
        sealed class Rig : IDisposable
        {
            /// <summary>
            /// Port 0 leaves the choice of port to the operating system; the port actually bound is
            /// read back from endpoint.
            /// </summary>
            public readonly StandInBridge bridge = new StandInBridge("127.0.0.1", 0);
            public readonly SOLNOTECMotionBlinds driver = new SOLNOTECMotionBlinds();
            public readonly List<string> errors = new List<string>();
            /// <summary>
            /// These counters are incremented through Interlocked from the driver's callbacks.
            /// </summary>
            public int refused, added;
            public string address { get { return "127.0.0.1:" + bridge.endpoint.Port; } }

            public Rig()
            {
                Environment.SetEnvironmentVariable("MOTION_BROADCAST", "127.0.0.1");
                // A 200 ms travel time makes moves quick. The heartbeat of 600000 ms keeps
                // heartbeats out of a test unless the test lowers it. Pushes go to a free UDP
                // port.
                bridge.travelMs = 200; bridge.heartbeatMs = 600000; bridge.pushPort = Ports.FreeUdp();
                bridge.Start();
                driver.port = bridge.endpoint.Port; driver.pushPort = bridge.pushPort;
                driver.onError = e => { lock (errors) errors.Add(e); };
                driver.onRefused = () => Interlocked.Increment(ref refused);
                driver.onAdd = d => Interlocked.Increment(ref added);
            }

            /// <summary>
            /// Single throws if no blind has this ID, or if more than one does.
            /// </summary>
            public MotionBlind blind(string id) { return driver.blinds.Single(b => b.ID == id); }
            /// <summary>
            /// The driver is disposed before the bridge it talks to.
            /// </summary>
            public void Dispose() { driver.Dispose(); bridge.Dispose(); }
        }

        /// <summary>
        /// HostSide.until polls until done returns true or ms runs out; a failure names what was
        /// awaited.
        /// </summary>
        static void Until(Func<bool> done, string what, int ms = 5000) { Assert.True(HostSide.until(done, ms), "timed out waiting for " + what); }

        [Fact]
        public void Link_registers_each_motor_and_splits_a_top_down_bottom_up_motor_into_rails()
        {
            using (Rig r = new Rig())
            {
                // Linking with the bridge's own key is accepted.
                r.driver.Link(r.address, r.bridge.key);

                Assert.Empty(r.errors);
                // Three motors give four blinds, because the rails motor becomes #rtop and
                // #rbottom.
                Assert.Equal(4, r.added);
                // An ordinal sort fixes the order, whatever order the blinds were registered in.
                Assert.Equal(new[] { cRoller, cRails + "#rbottom", cRails + "#rtop", cOneWay }, r.driver.blinds.Select(b => b.ID).OrderBy(s => s, StringComparer.Ordinal));
                MotionBlind roller = r.blind(cRoller), top = r.blind(cRails + "#rtop"), bottom = r.blind(cRails + "#rbottom"), oneWay = r.blind(cOneWay);
                // Each name is a type name followed by the MAC's last four characters, with T or B
                // added for a rail.
                Assert.Equal(new[] { "Venetian 0001", "TopBottom 0002 T", "TopBottom 0002 B", "Roller 0003" }, new[] { roller.Name, top.Name, bottom.Name, oneWay.Name });
                Assert.Equal(new[] { MotionRail.none, MotionRail.top, MotionRail.bottom, MotionRail.none }, new[] { roller.rail, top.rail, bottom.rail, oneWay.rail });
                Assert.True(roller.hasTilt && roller.hasPosition && roller.hasFavorite);
                // The one-way motor has no position. A rail has neither tilt nor favourite.
                Assert.False(oneWay.hasPosition || top.hasTilt || top.hasFavorite);
                // Status from the registration replies: device 0 is open, 60 is 0.4, angle 90 of 180 is 0.5.
                Assert.Equal((1.0, 0.5, SOLNOTECMoveState.opened, 12.1, -62), (roller.position, roller.tilt, roller.state, roller.batteryVolts, roller.rssi));
                Assert.Equal((1.0, 0.4), (top.position, bottom.position));
                // Address is the bridge's host without its port.
                Assert.Equal("127.0.0.1", roller.Address);
            }
        }

        [Fact]
        public void Link_with_a_wrong_key_is_refused()
        {
            using (Rig r = new Rig())
            {
                // The wrong key is 16 characters long, so it is refused by the bridge rather than
                // by the length check.
                r.driver.Link(r.address, "WrongUserKey0016");

                Assert.Empty(r.driver.blinds);
                Assert.Contains(r.errors, e => e.Contains("refused"));
                Assert.Equal(1, r.refused);
            }
        }

        [Fact]
        public void Link_reports_a_bridge_that_lists_its_motors_but_answers_no_status_request()
        {
            using (Rig r = new Rig())
            {
                // Only the roller is kept, so the silence falls on a single status request.
                r.bridge.motors.RemoveAll(m => m.mac != cRoller);
                // Goes silent once it has answered the device list.
                r.bridge.onLog = s => { if (s.Contains("GetDeviceListAck")) r.bridge.silent = true; };

                r.driver.Link(r.address, r.bridge.key);

                Assert.Empty(r.driver.blinds);
                Assert.Contains(r.errors, e => e.Contains("did not answer"));
                // The whole Link counts as one refusal, even though the device list was answered.
                Assert.Equal(1, r.refused);
            }
        }

        [Theory]
        [InlineData("StandInUserKey16", false, true)]
        [InlineData("WrongUserKey0016", false, false)]
        [InlineData("StandInUserKey16", true, null)]
        [InlineData("short", false, false)]
        public void CheckLogin_tells_a_good_key_from_a_refused_one_and_from_no_answer(string key, bool silent, bool? expected)
        {
            using (Rig r = new Rig())
            {
                r.bridge.silent = silent;
                // checkLogin answers in three states: true for an accepted key, false for a wrong
                // or short key, and null when the bridge stays silent.
                Assert.Equal(expected, r.driver.checkLogin(r.address, key));
            }
        }

        [Fact]
        public void Commands_reach_the_bridge_and_change_its_motors()
        {
            using (Rig r = new Rig())
            {
                r.driver.Link(r.address, r.bridge.key);
                MotionBlind roller = r.blind(cRoller);
                StandInBridge.Motor m = r.bridge.motor(cRoller);

                // The driver's position runs from 0 closed to 1 open, while the bridge's runs from
                // 0 open to 100 closed, so 0.3 is sent as 70.
                roller.setPosition(0.3);
                Until(() => m.position == 70 && roller.state == SOLNOTECMoveState.stopped, "position 0.3");
                Assert.Equal(0.3, roller.position, 3);
                roller.setClose();
                Until(() => roller.state == SOLNOTECMoveState.closed && m.position == 100, "closed");
                roller.setPosition(1.0);
                Until(() => roller.state == SOLNOTECMoveState.opened && m.position == 0, "position 1.0 opens");
                // A quarter of the 180-degree range gives 45.
                roller.setTiltPosition(0.25);
                Until(() => m.angle == 45, "tilt");

                // Travel is slowed to 4 s so that the stop lands part way through the move.
                r.bridge.travelMs = 4000;
                roller.setClose();
                Until(() => m.position > 5, "moving");
                roller.setStop();
                Until(() => !m.moving && roller.state == SOLNOTECMoveState.stopped, "stopped part way");
                Assert.InRange(m.position, 5, 95);
                // The driver's position comes from the bridge's position rounded; for example 37.4
                // gives (100 - 37) / 100 = 0.63.
                Assert.Equal((100 - Math.Round(m.position)) / 100.0, roller.position, 3);
                r.bridge.travelMs = 200;

                roller.saveFavorite();
                // The favourite is stored as the motor's rounded current position.
                Until(() => m.favorite == (int)Math.Round(m.position), "favourite saved");
                roller.setOpen();
                Until(() => roller.state == SOLNOTECMoveState.opened, "opened");
                roller.setFavorite();
                Until(() => m.position == m.favorite && !m.moving, "at favourite");
                roller.setJogClose();
                // One jog towards closed moves the motor 5 units, and the jog open brings it back.
                Until(() => m.position == m.favorite + 5, "jogged down");
                roller.setJogOpen();
                Until(() => m.position == m.favorite && !m.moving, "jogged up");

                // The top rail asking to close stops at the bottom rail (60); the bottom rail
                // asking to open past the top rail stops there too.
                MotionBlind top = r.blind(cRails + "#rtop"), bottom = r.blind(cRails + "#rbottom");
                StandInBridge.Motor rails = r.bridge.motor(cRails);
                top.setClose();
                Until(() => rails.top == 60 && !rails.moving && top.state == SOLNOTECMoveState.stopped, "top rail at 60");
                Thread.Sleep(50);
                bottom.setPosition(0.7);
                bottom.setOpen();
                // 0.7 maps to 30 on the bridge, above the top rail at 60, so after half a second
                // both rails are still at 60.
                Thread.Sleep(500);
                Assert.Equal((60.0, 60.0), (rails.top, rails.bottom));
                bottom.setClose();
                Until(() => rails.bottom == 100 && bottom.state == SOLNOTECMoveState.closed, "bottom rail closed");

                // The one-way motor still opens, even though it reports no position.
                r.blind(cOneWay).setOpen();
                Until(() => r.bridge.motor(cOneWay).position == 0, "one-way motor opened");
            }
        }

        [Fact]
        public void Status_from_polls_updates_position_tilt_state_battery_and_signal()
        {
            using (Rig r = new Rig())
            {
                // Polling every second gives several polls within each 4 s wait.
                r.driver.pollingSeconds = 1;
                r.driver.Link(r.address, r.bridge.key);
                MotionBlind roller = r.blind(cRoller);
                StandInBridge.Motor m = r.bridge.motor(cRoller);

                // Changed behind the driver's back, so only a poll can tell it.
                m.battery = 1150; m.rssi = -80; m.angle = m.targetAngle = 180; m.position = m.target = 40;
                // Bridge position 40 maps to 0.6.
                Until(() => roller.position == 0.6, "polled position", 4000);
                // Angle 180 of 180 reads as tilt 1.0, and battery 1150 reads as 11.5 volts.
                Assert.Equal((1.0, 11.5, -80, SOLNOTECMoveState.stopped), (roller.tilt, roller.batteryVolts, roller.rssi, roller.state));

                // A poll in mid-move reads the direction from operation.
                r.bridge.travelMs = 60000;
                // A 60 s travel time keeps the motor moving towards 100, so a poll catches it in
                // mid-move.
                m.target = 100;
                Until(() => roller.state == SOLNOTECMoveState.closing, "closing from a poll", 4000);
            }
        }

        [Fact]
        public void A_silent_bridge_takes_its_blinds_offline_and_a_heartbeat_brings_them_back()
        {
            using (Rig r = new Rig())
            {
                r.driver.Link(r.address, r.bridge.key);
                r.bridge.silent = true;
                // CheckLive probes a bridge only after cSilentSeconds without news, and takes it
                // offline at the second miss; the bridge's last news is moved back instead of waiting.
                IDictionary bridges = (IDictionary)Reflect.get(r.driver, "_bridges");
                // Each pass moves the bridge's last news an hour back, so CheckLive counts a miss.
                // Before each call the blinds are still available, so only the last of the cMisses
                // calls takes them offline.
                for (int i = 0; i < SOLNOTECMotionBlinds.cMisses; i++)
                {
                    foreach (object b in bridges.Values) b.GetType().GetField("last").SetValue(b, DateTime.UtcNow.AddHours(-1));
                    Assert.True(r.driver.blinds.All(d => d.isAvailable), "offline after one miss");
                    Reflect.call(r.driver, "CheckLive");
                }
                Assert.True(r.driver.blinds.All(d => !d.isAvailable));

                // Once the bridge speaks again, heartbeats every 100 ms bring the blinds back
                // without any further call from the test.
                r.bridge.heartbeatMs = 100;
                r.bridge.silent = false;
                Until(() => r.driver.blinds.All(d => d.isAvailable), "back online");
            }
        }
    }
}
