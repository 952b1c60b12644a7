/*
 * The platform's other children on the host stand-in, paired as a hub's platform pairs them: lock,
 * media player, shower and snow-melt pages, a model child, security and sensor children in native
 * or page form (and their swap when the setting changes), the HVAC overview, serial and alerts.
 * The devices (commands record what was asked) and the pairing calls are the caller's part.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Definitions;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Tests.Support;
using Xunit;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// Each test builds its own HubHost and configures it. It then pairs one hub device through the
    /// platform with a factory for its child and works that child through the host's entity API.
    /// Each test checks both what the device was asked and what the child then publishes. The
    /// device classes below record every request in order, so a test can compare the whole sequence
    /// at once.
    /// </summary>
    public class ChildrenTests
    {
        #region The hub's devices, its panel's model and page, the host's serial port
        /// <summary>
        /// The constructor registers "Alice" as a known user, which the lock test relies on when it
        /// triggers user events. setLock also sets lastUser to "Keypad", so the published "Last
        /// Event" names that user. setUnlock leaves lastUser as it was.
        /// </summary>
        public sealed class HubLock : SOLNOTECLockDevice
        {
            /// <summary>
            /// Requests are kept in call order, so a test compares the full sequence of what the
            /// child asked, not just the last request.
            /// </summary>
            public readonly List<string> asked = new List<string>();
            public HubLock() { ID = "lock"; Name = "Front Door"; users.Add("Alice"); }
            public override void setLock() { asked.Add("lock"); isLocked = true; lastUser = "Keypad"; }
            public override void setUnlock() { asked.Add("unlock"); isLocked = false; }
        }

        /// <summary>
        /// The player starts on and carries a title. setVolume stores the value exactly as the
        /// child passes it, so a host volume of 30 arrives here as 0.3, and the log shows the
        /// child's scaling.
        /// </summary>
        public sealed class Player : SOLNOTECMediaPlayerDevice
        {
            public readonly List<string> asked = new List<string>();
            public Player() { ID = "player"; Name = "Den"; isOn = true; title = "Song"; }
            public override void play() { asked.Add("play"); isPlaying = true; }
            public override void setVolume(double value) { asked.Add("volume " + value); volume = value; }
        }

        /// <summary>
        /// The setpoint range is 30 to 45 in steps of 0.5. The theory sets 50 from the host and
        /// expects "temperature 45", so the request is capped at the range's max before it reaches
        /// setTemperature.
        /// </summary>
        public sealed class Shower : SOLNOTECShowerDevice
        {
            public readonly List<string> asked = new List<string>();
            public Shower() { ID = "shower"; Name = "Shower"; isCelsius = true; temperature = 38; setpoint = new SOLNOTECRange { min = 30, max = 45, value = 40, step = 0.5 }; }
            public override void setOn(bool on) { asked.Add("on " + on); isOn = on; }
            public override void setTemperature(double temp) { asked.Add("temperature " + temp); setpoint.value = temp; }
        }

        /// <summary>
        /// A slab temperature of 2 in Celsius is what the snow-melt tile later shows as "Slab at
        /// 2C".
        /// </summary>
        public sealed class SnowMelt : SOLNOTECSnowMeltDevice
        {
            public readonly List<string> asked = new List<string>();
            public SnowMelt() { ID = "snow"; Name = "Drive"; isCelsius = true; slabTemperature = 2; }
            public override void setOn(bool on) { asked.Add("on " + on); isOn = on; }
        }

        /// <summary>
        /// arm is a plain method, not an override. Both PanelModel's "Arm" action and PanelPage's
        /// on/off callback call it. It sets isOn, which both of them read back.
        /// </summary>
        public sealed class Panel : SOLNOTECBaseDevice
        {
            public readonly List<string> asked = new List<string>();
            public Panel() { ID = "panel"; Name = "Alarm"; }
            public void arm(bool on) { asked.Add("arm " + on); isOn = on; }
        }

        /// <summary>The hub's native model of its panel: "Armed" and the command "Arm".</summary>
        public sealed class PanelModel : CPLLCSDKDeviceBase, ICPLLCDeviceModel
        {
            /// <summary>
            /// This is assigned only in established, and refresh writes to it. So refresh relies on
            /// established having run first, or armed is still null.
            /// </summary>
            SOLNOTECProperty<bool> armed;
            public PanelModel(ICPLLCOwner owner, Panel panel) : base(owner, panel, "Panel") { }
            /// <summary>
            /// Registers "Is Online" and "Armed". The "Arm" action always calls arm(true), so this
            /// model offers no way to disarm.
            /// </summary>
            protected override void established() { property<bool>("Is Online"); armed = property<bool>("Armed"); action("Arm", "Arm", (a) => ((Panel)baseDevice).arm(true)); }
            /// <summary>
            /// Stores the host's console and exception callbacks for the base class to report
            /// through.
            /// </summary>
            public void setOutput(Action<string> console, Action<string, Exception> exception) { onConsole = console; onException = exception; }
            /// <summary>
            /// Link, handleInitialization and Update all do the same thing: they republish the
            /// model.
            /// </summary>
            public void Link() { publish(); }
            public void handleInitialization() { publish(); }
            public void Update() { publish(); }
            /// <summary>
            /// Copies the panel's isOn into "Armed" on each refresh, so the property follows the
            /// device rather than the last command.
            /// </summary>
            protected override void refresh() { armed.Value = baseDevice.isOn; }
        }

        /// <summary>The hub's page of its panel: an armed/disarmed switch on the project's page base.</summary>
        public sealed class PanelPage : CPLLCSDKDevicePage
        {
            /// <summary>
            /// panel.arm is handed over as the switch callback, so setting "Power" to true from the
            /// host ends up as "arm True" in the panel's log.
            /// </summary>
            public PanelPage(ICPLLCOwner owner, Panel panel) : base(owner, panel, "Panel", true, panel.arm) { }
            /// <summary>
            /// Shows the on/off switch with no title and no extra lines. The security test still
            /// expects "Panel Lines" to read ["On"] after arming.
            /// </summary>
            protected override void refresh() { showOnOff(null, new string[0]); }
        }

        /// <summary>
        /// Send records each payload as "channel:payload", which lets the serial test check which
        /// channel it went out on. receive raises DataReceived as if the host delivered data. With
        /// no handler attached, nothing is raised.
        /// </summary>
        sealed class Port : IDriverEntityTransport
        {
            public readonly List<string> sent = new List<string>();
            public event EventHandler<GenericEventArgs<string>> DataReceived;
            public void Send(string channelId, string payload) { sent.Add(channelId + ":" + payload); }
            public void receive(string data) { DataReceived?.Invoke(this, new GenericEventArgs<string>(data)); }
        }
        #endregion

        /// <summary>
        /// Collects the id of every event the child raises from this point on. Events raised before
        /// the call, such as those during setup, are not captured. The lock guards the list in case
        /// events arrive on another thread.
        /// </summary>
        static List<string> listen(ConfigurableDriverEntity child)
        {
            List<string> events = new List<string>();
            child.Entity.EventRaised += (s, e) => { lock (events) events.Add(e.EventId); };
            return events;
        }

        /// <summary>
        /// Returns a property as a string with surrounding double quotes trimmed. It returns null
        /// when the child has no such property, so a missing property shows up as a failed equality
        /// check rather than an exception.
        /// </summary>
        static string value(ConfigurableDriverEntity child, string id) => child.Entity.PropertyValues.TryGetValue(id, out DriverEntityValue v) ? v.ToString().Trim('"') : null;

        [Fact]
        public void LockWorksFromTheHostPublishesItsStateAndFiresItsUsersEvents()
        {
            using HubHost host = new HubHost();
            host.configure();
            HubLock door = new HubLock();
            host.platform.pair(door, p => new CPLLCSDKPairedLock(p, door));
            ConfigurableDriverEntity child = host.child("lock");
            List<string> events = listen(child);
            // setup returns null on success. isLocked starts false, so the first published lock
            // state is "Unlocked".
            Assert.Null(host.setup(child));
            Assert.Equal("Unlocked", value(child, "Lock State"));

            // The command both asks the device and republishes at once: "Is Locked" and "Last
            // Event" (with user "Keypad" from setLock) are checked without an update call.
            Assert.True(child.Entity.DoCommand("Lock", null));
            Assert.Equal(new[] { "lock" }, door.asked);
            Assert.Equal("true", value(child, "Is Locked"));
            Assert.Equal("{EventType: \"Locked\", AssociatedUserId: \"Keypad\"}", value(child, "Last Event"));
            // A change made on the device side only reaches the child after platform.update.
            door.isLocked = false;
            host.platform.update(door);
            Assert.Equal("Unlocked", value(child, "Lock State"));

            CPLLCSDKPairedLock paired = (CPLLCSDKPairedLock)host.platform.child(door);
            // "Alice" is one of the lock's users and fires an event named after her. "Bob" is not
            // a user, so only three events are recorded: the two state changes, then Alice.
            paired.Trigger("Alice");
            paired.Trigger("Bob");
            Assert.Equal(new[] { "Locked", "Unlocked", "Alice" }, events);
        }

        /// <summary>The host works the page (a command, or a value it sets); the device is asked, and its reported state reaches the tile and events.</summary>
        [Theory]
        [InlineData("player", "Play", null, "play", "Playing", "Started")]
        [InlineData("player", "Volume", 30L, "volume 0.3", "Stopped", null)]
        [InlineData("shower", "Power", true, "on True", "Running, 38C", "ShowerOn")]
        [InlineData("shower", "Shower Temperature", 50L, "temperature 45", "Off", null)]
        [InlineData("snow", "Power", true, "on True", "Melting, Slab at 2C", "SnowMeltOn")]
        public void PageChildrenTakeTheHostsControlsAndShowTheDevice(string id, string control, object set, string asked, string tile, string raised)
        {
            using HubHost host = new HubHost();
            host.configure();
            Player player = new Player();
            Shower shower = new Shower();
            SnowMelt snow = new SnowMelt();
            // All three devices are built, but only the one named by id is paired. Its request log
            // is picked the same way.
            SOLNOTECBaseDevice device = (id == "player") ? player : (id == "shower") ? shower : snow;
            List<string> log = (id == "player") ? player.asked : (id == "shower") ? shower.asked : snow.asked;
            if (id == "player") host.platform.pair(player, p => new CPLLCSDKPairedMediaPlayer(p, player));
            if (id == "shower") host.platform.pair(shower, p => new CPLLCSDKPairedShower(p, shower));
            if (id == "snow") host.platform.pair(snow, p => new CPLLCSDKPairedSnowMelt(p, snow));
            ConfigurableDriverEntity child = host.child(id);
            List<string> events = listen(child);
            Assert.Null(host.setup(child));
            // The page property holds markup, so the check only looks for a '<'.
            Assert.Contains("<", value(child, "UI Device Page"));

            // A null set means the control is a command. Otherwise the value is written to a
            // property, e.g. 30L to "Volume", which the player logs as "volume 0.3".
            Assert.True((set == null) ? child.Entity.DoCommand(control, null) : child.Entity.SetPropertyValue(control, DriverEntityValue.From(set)));
            Assert.Equal(new[] { asked }, log);
            // The overrides change the device's own state, but the tile only follows after an
            // update. For example, the shower switched on with temperature 38 shows "Running,
            // 38C".
            host.platform.update(device);
            Assert.Equal(tile, value(child, "Tile Text"));
            // Rows with a null raised value expect no event at all, e.g. a volume or temperature
            // change.
            Assert.Equal((raised == null) ? new string[0] : new[] { raised }, events);
        }

        [Fact]
        public void ModelChildPublishesItsNativeModelAndGoesOfflineWhenTheLicenceEnds()
        {
            using HubHost host = new HubHost();
            host.configure();
            SOLNOTECSensorDevice motion = new SOLNOTECSensorDevice { ID = "motion", Name = "Hall Motion" };
            // The paired model wraps a native occupancy sensor model and reports the Sensor
            // category to the host.
            host.platform.pair(motion, p => new CPLLCSDKPairedModel(p, motion, false, (o) => new CPLLCSDKDeviceSensor(o, motion, SOLNOTECSensorKind.occupancy), DeviceUxCategory.Sensor));
            ConfigurableDriverEntity child = host.child("motion");
            Assert.Null(host.setup(child));
            Assert.Equal("false", value(child, "Occupancy"));
            motion.isOn = true;
            host.platform.update(motion);
            Assert.Equal("true", value(child, "Occupancy"));
            Assert.Equal(DeviceUxCategory.Sensor, host.platform.ManagedDevices["motion"].UxCategory);

            // Ending the trial takes the child offline asynchronously, so the check polls until
            // "Is Online" reads false.
            host.platform.trial(1);
            Assert.True(HostSide.until(() => value(child, "Is Online") == "false"));
            // After the licence ends, updates no longer reach the child: occupancy stays "true"
            // even though the device went false.
            motion.isOn = false;
            host.platform.update(motion);
            Assert.Equal("true", value(child, "Occupancy"));
        }

        [Fact]
        public void SecurityPageAsksForThePinBeforeTheHostSwitchesIt()
        {
            using HubHost host = new HubHost();
            host.configure();
            Panel panel = new Panel();
            host.platform.pair(panel, p => new CPLLCSDKPairedSecurity(p, panel, (o) => new PanelModel(o, panel), (o) => new PanelPage(o, panel), false, false));
            ConfigurableDriverEntity child = host.child("panel");
            // The PIN code is set on the "Device" step during setup. That leaves the page locked,
            // as "PIN Locked" shows.
            Assert.Null(host.setup(child, "Device", "PIN Code", "1234"));
            Assert.Equal("true", value(child, "PIN Locked"));

            // While locked, the property write is accepted but the panel is not asked. After "PIN
            // Entry" with the matching code, the same write arms it.
            Assert.True(child.Entity.SetPropertyValue("Power", new DriverEntityValue(true)));
            Assert.Empty(panel.asked);
            Assert.True(child.Entity.SetPropertyValue("PIN Entry", new DriverEntityValue("1234")));
            Assert.True(child.Entity.SetPropertyValue("Power", new DriverEntityValue(true)));
            Assert.Equal(new[] { "arm True" }, panel.asked);
            Assert.Equal("[\"On\"]", value(child, "Panel Lines"));
        }

        [Fact]
        public void FirstHvacDeviceCreatesTheOverviewWhichShowsEachDeviceByItsName()
        {
            using HubHost host = new HubHost(false, true);
            host.configure();
            // The expected strings show the temperatures rounded: 20.04 appears as 20C, and later
            // 21.46 as 21.5C.
            Thermostat hall = new Thermostat { ID = "hall", Name = "Hall", currentMode = "Heat", hasCurrentTemp = true, isCentigrade = true, currentTemp = 20.04 },
                bed = new Thermostat { ID = "bed", Name = "Bed", currentMode = "Heat", hasCurrentTemp = true, isCentigrade = true, currentTemp = 18 };
            // The name set before pairing replaces the device name in the overview, so hall
            // appears as "Upstairs". Overview slots are numbered in pairing order.
            host.platform.invoke("setHVACName", hall, "Upstairs");
            host.platform.pair(hall, p => new CPLLCSDKPairedAppliance(p, hall));
            host.platform.pair(bed, p => new CPLLCSDKPairedAppliance(p, bed));
            // Single also asserts that pairing two thermostats created exactly one overview.
            ConfigurableDriverEntity overview = host.platform.SubControllers.Values.Single(c => c.Entity is CPLLCSDKPairedHVACOverview);
            Assert.Null(host.setup(overview));
            Assert.Equal("Upstairs: Heat 20C", value(overview, "HVAC 1"));
            Assert.Equal("Bed: Heat 18C", value(overview, "HVAC 2"));

            hall.currentMode = "Cool";
            hall.currentTemp = 21.46;
            host.platform.update(hall);
            // The rename is checked without a further update, so a name change alone republishes
            // the overview.
            host.platform.invoke("setHVACName", bed, "Master");
            Assert.Equal("Upstairs: Cool 21.5C", value(overview, "HVAC 1"));
            Assert.Equal("Master: Heat 18C", value(overview, "HVAC 2"));
        }

        [Fact]
        public void SerialSendsThroughTheHostsTransportOnItsChannelAndHearsWhatArrives()
        {
            using HubHost host = new HubHost(true);
            Port port = new Port();
            host.platform.ConfigurationController.SetTransport(port);
            // send fails before configure, and still fails after configure while the serial
            // channel is blank.
            Assert.False(host.platform.send("early"));
            Assert.Null(host.configure());
            Assert.False(host.platform.send("blank"));
            ConfigurationItem channel = host.platform.ConfigurationController.Args.Definition.Items.Single(i => i.Id == TestPlatform.SerialChannel);
            // Setting the channel item to "COM3" is what lets send succeed, and the port then
            // records payloads under that channel.
            Assert.Null(HostSide.apply(host.platform.ConfigurationController, channel.StepId, channel.Id, "COM3"));

            Assert.True(host.platform.send("hello"));
            port.receive("world");
            Assert.Equal(new[] { "COM3:hello" }, port.sent);
            Assert.Equal(new[] { "world" }, host.platform.received);

            // After the transport is removed, sends fail and received data is no longer heard. The
            // counts stay at one each.
            host.platform.ConfigurationController.UnsetTransport(port);
            Assert.False(host.platform.send("late"));
            port.receive("ignored");
            Assert.Single(port.sent);
            Assert.Single(host.platform.received);
        }

        [Fact]
        public void AlertFiresTheAppliancesEventOfThatName()
        {
            using HubHost host = new HubHost();
            host.configure();
            SOLNOTECBaseDevice washer = new SOLNOTECBaseDevice { ID = "washer", Name = "Washer" };
            host.platform.pair(washer, p => new CPLLCSDKPairedAppliance(p, washer));
            ConfigurableDriverEntity child = host.child("washer");
            Assert.Null(host.setup(child));
            // Listening starts after setup, so only the two alert events are recorded.
            List<string> events = listen(child);

            // The event id is "Alert_" plus the name with its space removed. Raising the same
            // alert twice fires it twice. The registered display name keeps the original "Cycle
            // Done".
            host.platform.alertOn(washer, "Cycle Done");
            host.platform.alertOn(washer, "Cycle Done");
            Assert.Equal(new[] { "Alert_CycleDone", "Alert_CycleDone" }, events);
            Assert.Equal("Cycle Done", child.Entity.RegisteredEvents["Alert_CycleDone"]);
        }
    }

    /// <summary>Native-mode swaps; security needs the home version, so these share the version cache.</summary>
    [Collection(Ports.Name)]
    public class NativeChildrenTests
    {
        /// <summary>
        /// Yields isNative for a sensor or security child and null for any other kind. So the
        /// native checks below only run when the swapped child is one of those two kinds.
        /// </summary>
        static bool? native(object child) => (child as CPLLCSDKPairedSensor)?.isNative ?? (child as CPLLCSDKPairedSecurity)?.isNative;

        /// <summary>Children follow the setting they were paired under (a leak sensor, the panel, a power
        /// model, a cover, a fan); changing it rebuilds that kind alone.</summary>
        [Theory]
        [InlineData(TestPlatform.NativeSensors, false, "leak", "Leak")]
        [InlineData(TestPlatform.NativeSecurity, true, "panel", "Device State")]
        [InlineData(TestPlatform.NativePower, false, "meter", "State")]
        [InlineData(TestPlatform.NativeShades, false, "cover", "Move State")]
        [InlineData(TestPlatform.NativeFans, true, "fan", "UI Device Page")]
        public void ChangingANativeSettingSwapsThatKindOfChild(string flag, bool start, string swapped, string shows)
        {
            using HubHost host = new HubHost(false, false, TestPlatform.NativeSensors, TestPlatform.NativeSecurity, TestPlatform.NativePower, TestPlatform.NativeShades, TestPlatform.NativeFans);
            SOLNOTECSensorDevice leak = new SOLNOTECSensorDevice { ID = "leak", Name = "Leak" }, meter = new SOLNOTECSensorDevice { ID = "meter", Name = "Meter" };
            ChildrenTests.Panel panel = new ChildrenTests.Panel();
            // The first apply carries the setting, so it is the baseline and queues no swap.
            Assert.Null(host.set(flag, start ? "true" : "false"));
            // Every kind is paired after the baseline is applied, so each child is built under the
            // starting value of its own setting.
            host.platform.pair(leak, p => new CPLLCSDKPairedSensor(p, leak, false, SOLNOTECSensorKind.water));
            host.platform.pair(panel, p => new CPLLCSDKPairedSecurity(p, panel, (o) => new ChildrenTests.PanelModel(o, panel), (o) => new ChildrenTests.PanelPage(o, panel)));
            host.platform.pair(meter, p => new CPLLCSDKPairedModel(p, meter, false, (o) => new CPLLCSDKDeviceSensor(o, meter, SOLNOTECSensorKind.none), DeviceUxCategory.PowerController));
            DeviceModelTests.TestCover cover = new DeviceModelTests.TestCover();
            RelayFamilyTests.Relay fan = new RelayFamilyTests.Relay("fan");
            host.platform.pair(cover, p => new CPLLCSDKPairedCover(p, cover));
            host.platform.pair(fan, p => new CPLLCSDKPairedFan(p, fan));
            // Snapshot of each child's entity before the flip. It is used to spot which one gets
            // replaced.
            Dictionary<string, object> before = new[] { "leak", "panel", "meter", "cover", "fan" }.ToDictionary(id => id, id => (object)host.child(id).Entity);
            if (native(before[swapped]) is bool was) Assert.Equal(start, was);

            // Flipping the setting rebuilds that kind in the background. The wait allows up to
            // 8000 for the new entity to appear under the same id.
            Assert.Null(host.set(flag, start ? "false" : "true"));
            Assert.True(HostSide.until(() => host.platform.SubControllers.TryGetValue(swapped, out ConfigurableDriverEntity c) && c.Entity != before[swapped], 8000));
            ConfigurableDriverEntity fresh = host.child(swapped);
            if (native(fresh.Entity) is bool now) Assert.Equal(!start, now);
            Assert.Null(host.setup(fresh));
            Assert.Contains(shows, fresh.Entity.PropertyValues.Keys);
            // Every other child keeps its exact entity, and the host records only the swapped id
            // as removed.
            Assert.All(before.Where(b => b.Key != swapped), b => Assert.Same(b.Value, host.child(b.Key).Entity));
            Assert.Equal(new[] { swapped }, host.removed);
        }
    }
}
