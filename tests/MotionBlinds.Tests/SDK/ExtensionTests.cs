/*
 * Extension foundation: an extension driver's setup and configuration lifecycle in the host, the
 * host running its actions and property sets, and the rules these rest on (configuration IO,
 * saved values, properties, events, UI controls).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// Tests that run a GateDriver in a HostSide, from setup through actions, online state and
    /// licence.
    /// </summary>
    public class ExtensionTests
    {
        [Fact]
        public void DriverSetupAppliesChecksPollsSavesAndResends()
        {
            using HostSide host = new HostSide();
            Gate gate = new Gate(1, 1);
            GateDriver first = new GateDriver(host.dir, "setup", gate);
            // The first instance stores STATE under the same directory and id. The second driver
            // is expected to restore it, leaving the gate on after defaults.
            first.Integrator.storeSaved("STATE", true, null);
            first.Dispose();

            GateDriver driver = host.watch(new GateDriver(host.dir, "setup", gate));
            List<string> ids = driver.ConfigurationController.Args.Definition.Items.Select(i => i.Id).ToList();
            Assert.Equal(new[] { "Connection", "Device" }, driver.ConfigurationController.Args.Definition.Steps.Select(s => s.Id));
            Assert.Subset(new HashSet<string>(ids), new HashSet<string> { "IP Address", "Port", "Learn More", "Polling Interval", "Polling Enabled", "Shade Transition" });

            // Defaults apply without error and set a shade transition of 5000 on the gate.
            Assert.Null(HostSide.defaults(driver.ConfigurationController));
            Assert.True(gate.isOn);
            Assert.Equal(5000, gate.transitionOpen);
            ConfigurationItemErrors errors = HostSide.apply(driver.ConfigurationController, "Connection", "IP Address", "gate.local");
            Assert.Equal("Enter a valid IP address", errors.ItemErrors["IP Address"]);

            int polls = gate.polls;
            // With both of the gate's polling bounds at 1, a poll is expected within 5 s even
            // though 900 was entered.
            Assert.Null(HostSide.apply(driver.ConfigurationController, "Device", "IP Address", "10.0.0.7", "Polling Interval", 900));
            Assert.True(HostSide.until(() => gate.polls > polls, 5000));
            Assert.True(driver.Properties.ContainsKey("Is Online"));
            Assert.True(host.values("Is Online").Last().AsBool());
            int tiles = host.values("Tile Text").Count;
            // A further Tile Text publish is expected within 6.5 s with nothing changed.
            Assert.True(HostSide.until(() => host.values("Tile Text").Count > tiles, 6500));
            driver.Dispose();
        }

        [Fact]
        public void HostRunsActionsSetsPropertiesAndHearsEvents()
        {
            using HostSide host = new HostSide();
            GateDriver driver = host.watch(new GateDriver(host.dir, "actions", new Gate()));
            Assert.Equal("Gate Opened", driver.RegisteredEvents["Opened"]);

            Assert.True(driver.DoCommand("Open", new Dictionary<string, DriverEntityValue> { { "speed", new DriverEntityValue(3) } }));
            // The property arrives as the text "7" and reaches the setter as the long 7.
            Assert.True(driver.SetPropertyValue("Speed", new DriverEntityValue("7")));
            Assert.Equal(new[] { "Open:3", "Speed:7" }, driver.ran);
            Assert.Equal(new[] { "Opened" }, host.events);
            Assert.Equal(7, driver.PropertyValues["Speed"].AsLong());
            // An unknown command and a read-only property both return false.
            Assert.False(driver.DoCommand("Close", null));
            Assert.False(driver.SetPropertyValue("Is Online", new DriverEntityValue(false)));
            driver.Dispose();
        }

        [Theory]
        [InlineData(true, true, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void OnlineFollowsLicenceAndAvailability(bool licensed, bool available, bool online)
        {
            using HostSide host = new HostSide();
            Gate gate = new Gate();
            GateDriver driver = host.watch(new GateDriver(host.dir, "online", gate));
            HostSide.defaults(driver.ConfigurationController);
            driver.isLicensed = licensed;
            gate.isAvailable = available;
            // onEnd recomputes Is Online, and only licensed and available together give true.
            driver.onEnd();
            Assert.Equal(online, driver.PropertyValues["Is Online"].AsBool());
            driver.Dispose();
        }

        [Fact]
        public void ResendOnlineTogglesUntilAHomeCommandArrives()
        {
            using HostSide host = new HostSide();
            Gate gate = new Gate();
            GateDriver driver = host.watch(new GateDriver(host.dir, "resend", gate));
            HostSide.defaults(driver.ConfigurationController);
            int before = host.values("Is Online").Count;
            // Until a command from home arrives, each resend publishes false then true, so the
            // host sees a change.
            driver.resendOnline();
            Assert.Equal(new[] { false, true }, host.values("Is Online").Skip(before).Select(v => v.AsBool()));
            // After commandArrived, resendOnline publishes nothing, so the count stays at before +
            // 2.
            gate.commandArrived(driver);
            driver.resendOnline();
            Assert.Equal(before + 2, host.values("Is Online").Count);
            driver.Dispose();
        }

        [Fact]
        public void LicenceExpiryShowsItsErrorAndBlocksUpdatesUntilLicensed()
        {
            using HostSide host = new HostSide();
            GateDriver driver = host.watch(new GateDriver(host.dir, "licence", new Gate()));
            HostSide.defaults(driver.ConfigurationController);
            driver.isLicensed = false;
            // The later invalid-login call does not replace the licence message.
            driver.onLicenseExpired();
            driver.onInvalidLogin();
            Assert.Equal("License Expired", driver.PropertyValues["Help Message"].AsString());
            Assert.True(driver.doNotUpdate());
            driver.isLicensed = true;
            driver.onIsLicensed();
            Assert.False(driver.doNotUpdate());
            driver.Dispose();
        }
    }

    public class ConfigurationIOTests
    {
        /// <summary>
        /// Builds a CPLLCIO with no driver. dir may be null, as in most tests here.
        /// </summary>
        static CPLLCIO io(string dir, string id, Dictionary<string, ICPLLCAttribute> attributes = null)
        {
            return new CPLLCIO(attributes ?? new Dictionary<string, ICPLLCAttribute>(), DataDrivenConfigurationControllerArgs.FromResources(
                new Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs(dir), null, id));
        }

        static Dictionary<string, DriverEntityValue?> values(params object[] idValue)
        {
            Dictionary<string, DriverEntityValue?> v = new Dictionary<string, DriverEntityValue?>();
            // A null value becomes a null DriverEntityValue?, which the IO reads as a cleared
            // item.
            for (int i = 0; i < idValue.Length; i += 2) { v[(string)idValue[i]] = idValue[i + 1] == null ? (DriverEntityValue?)null : DriverEntityValue.From(idValue[i + 1]); }
            return v;
        }

        [Fact]
        public void ValuesReadAsDefaultsUntilAppliedAndTrackChanges()
        {
            Dictionary<string, ICPLLCAttribute> attributes = new Dictionary<string, ICPLLCAttribute>();
            CPLLCIO integrator = io(null, "values", attributes);
            integrator.addString("Key", "Key", "Key", "abc", true, false);
            integrator.addMissingUI(false, true, false, false, true);
            Assert.Equal("abc", integrator.getString("Key"));
            // Navigation Room reads true even though no item for it appears in the definition.
            Assert.True(integrator.getBool("Navigation Room"));
            Assert.Null(integrator.getString("Nothing"));
            Assert.DoesNotContain(integrator.Args.Definition.Items, i => i.Id == "Navigation Room");

            // Receiving the default marks the item received but not Changed. A different value
            // marks it Changed.
            integrator.Update(values("Key", "abc"));
            Assert.True(integrator.wasReceived("Key"));
            Assert.False(attributes["Key"].Changed);
            integrator.Update(values("Key", "xyz"));
            Assert.True(attributes["Key"].Changed);
            Assert.Equal("xyz", integrator.getString("Key"));
            // Clearing falls back to the default, and an update without the key resets received.
            integrator.Update(values("Key", null));
            Assert.Equal("abc", integrator.getString("Key"));
            integrator.Update(values());
            Assert.False(integrator.wasReceived("Key"));
            Assert.Equal("abc", integrator.getString("Key"));
        }

        [Theory]
        [InlineData(5, true, 30)]
        [InlineData(120, true, 120)]
        [InlineData(9000, true, 3600)]
        [InlineData(120, false, 0)]
        public void PollingSecondsAreClampedToTheItemAndOffWhenDisabled(long applied, bool enabled, int seconds)
        {
            CPLLCIO integrator = io(null, "polling");
            // Reads 0 before any polling item exists.
            Assert.Equal(0, integrator.getPollingSeconds());
            // Default 300, range 30 to 3600. An interval of 5 reads as 30 and 9000 as 3600. When
            // disabled, it reads 0 whatever the interval.
            integrator.addPolling(300, 30, 3600, true, "Polling", "Seconds", null);
            integrator.Update(values("Polling Interval", applied, "Polling Enabled", enabled));
            Assert.Equal(seconds, integrator.getPollingSeconds());
        }

        [Fact]
        public void ErrorsGoOnTheRegisteredItemsElseTheUsualOnesElseTheirOwnName()
        {
            CPLLCIO integrator = io(null, "errors");
            integrator.establishIP("", 80, "", "", true);
            integrator.addString("Key", "Key", "Key", "", true, false);
            // Sends invalidToken's error to the Key item.
            integrator.errorsOn("invalidToken", new[] { "Key" });
            Dictionary<string, string> errors = new Dictionary<string, string>();
            CPLLCIO.invalidToken(errors, integrator);
            // Without a redirect, the error lands on the Username and Password items.
            CPLLCIO.invalidUsernamePassword(errors, integrator);
            // With no integrator, the error is keyed by its own name.
            CPLLCIO.invalidURL(errors, null);
            // Ordinal order puts uppercase before lowercase, so invalidURL sorts last.
            Assert.Equal(new[] { "Key", "Password", "Username", "invalidURL" }, errors.Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SavedValuesWaitForTheReleaseAndOutliveTheInstance(bool withDirectory)
        {
            using HostSide host = new HostSide();
            string dir = withDirectory ? host.dir : null;
            string id = "saved-" + Guid.NewGuid().ToString("N");
            CPLLCIO integrator = io(dir, id);
            integrator.addSaved("List", string.Empty);
            int stored = 0;
            // While held, a stored value is visible to this instance only. A fresh CPLLCIO with
            // the same dir and id still reads the default.
            integrator.holdSaved();
            integrator.storeSaved("List", "a|b", () => stored++);
            Assert.Equal("a|b", integrator.getSaved("List", string.Empty));
            Assert.Equal(string.Empty, io(dir, id).getSaved("List", string.Empty));
            // Release writes once and runs the callback once.
            integrator.releaseSaved();
            Assert.Equal(1, stored);
            Assert.False(integrator.isHolding);
            Assert.Equal("a|b", io(dir, id).getSaved("List", string.Empty));
            // With a null dir the value still persists and host.dir is never created; with a dir,
            // the directory exists.
            Assert.Equal(withDirectory, System.IO.Directory.Exists(host.dir));

            integrator.holdSaved();
            // stopSavedLater makes the coming release the last write, so "c" is kept and the later
            // "d" never reaches storage.
            integrator.stopSavedLater();
            integrator.storeSaved("List", "c", null);
            integrator.releaseSaved();
            integrator.storeSaved("List", "d", null);
            Assert.Equal("c", io(dir, id).getSaved("List", string.Empty));
        }

        [Fact]
        public void LiveValuesReachTheControllerAndAreResent()
        {
            CPLLCIO integrator = io(null, "live");
            integrator.addDisplay("Display1", "Status", "Display", "idle");
            // Set before a controller is attached, so the value is held and sent only on
            // resendLive.
            integrator.setLive("Display1", "moving");
            DelegateDataDrivenConfigurationController c = new DelegateDataDrivenConfigurationController(integrator.Args, (a, s, v) => null, null, null);
            integrator.ConfigurationController = c;
            Assert.Empty(c.LiveValues);
            integrator.resendLive();
            Assert.Equal("moving", c.LiveValues["Display1"].AsString());
            SOLNOTECRelayLightsDevice lights = new SOLNOTECRelayLightsDevice();
            // A dimmable sub-light with the same id, turned on, shows as "100%".
            integrator.sendProperty(new SOLNOTECSubLight(lights, "Display1", true).setState(true));
            Assert.Equal("100%", c.LiveValues["Display1"].AsString());
        }

        [Fact]
        public void DeclaredItemsAreFilledInAndReplacedById()
        {
            CPLLCIO integrator = io(null, "fill");
            integrator.addStep("One");
            integrator.addControlsClose("icShadesClosed", "Close", "Close", "Closed");
            // Both calls add an item with the id UI Icon Close. The second replaces the first,
            // leaving one List item.
            integrator.addControlsClose("icDrapesClosed", "Close", "Close", "Closed");
            // The default is empty, so fillIn gives it the first option, "Auto". The item also
            // takes the step added before it, "One".
            integrator.addList("Mode", "", "Mode", null, new[] { "Auto", "Manual" }, false);
            integrator.addCrestronIcons();
            CPLLCIO.fillIn(integrator.Args.Definition.Items);
            Assert.Equal(ConfigurationItemKind.List, integrator.Args.Definition.Items.Single(i => i.Id == "UI Icon Close").Kind);
            Assert.Single(integrator.Args.Definition.Items, i => i.Id == "UI Icon Close");
            Assert.Equal("Auto", integrator.Args.Definition.Items.Single(i => i.Id == "Mode").Default?.AsString());
            Assert.Equal("Mode", integrator.Args.Definition.Items.Single(i => i.Id == "Mode").Label);
            Assert.Equal("One", integrator.Args.Definition.Items.Single(i => i.Id == "Mode").StepId);
        }
    }

    public class OwnerPartsTests
    {
        /// <summary>
        /// A watched GateDriver with defaults already applied.
        /// </summary>
        static GateDriver driver(HostSide host, string id)
        {
            GateDriver d = host.watch(new GateDriver(host.dir, id, new Gate()));
            HostSide.defaults(d.ConfigurationController);
            return d;
        }

        [Fact]
        public void PropertiesPublishChangesOnlyAndCanBeWithdrawn()
        {
            using HostSide host = new HostSide();
            GateDriver d = driver(host, "property");
            // The initial value publishes. Setting the same value again does not, while Resend
            // publishes even when unchanged: a, b, b.
            SOLNOTECProperty<string> p = new SOLNOTECProperty<string>(d, "Note", null) { Value = "a" };
            p.Value = "a";
            p.Value = "b";
            p.Resend();
            Assert.Equal(new[] { "a", "b", "b" }, host.values("Note").Select(v => v.AsString()));
            p.Remove();
            Assert.False(d.PropertyValues.ContainsKey("Note"));
            d.Dispose();
        }

        [Fact]
        public void ChangeEventsFireOnTurnsOnlyAndRearmOnReset()
        {
            using HostSide host = new HostSide();
            GateDriver d = driver(host, "change");
            // The first Update(false) fires nothing. After that only a turn fires, and Reset lets
            // the same state fire again.
            SOLNOTECChangeEvent rain = SOLNOTECChangeEvent.create(d, "RainStarted", "Rain started", "RainStopped", "Rain stopped", null, null);
            rain.Update(false);
            rain.Update(true);
            rain.Update(true);
            rain.Update(false);
            rain.Update(true);
            rain.Reset();
            rain.Update(true);
            Assert.Equal(new[] { "RainStarted", "RainStopped", "RainStarted", "RainStarted" }, host.events);
            // With RainStarted removed, RainStopped still fires once (the fifth event) and the
            // next turn to true fires nothing.
            SOLNOTECEvent.Remove(d, "RainStarted");
            rain.Update(false);
            rain.Update(true);
            Assert.Equal(5, host.events.Count);
            // The space in the name is dropped after the prefix.
            Assert.Equal("Alert_TornadoWarning", SOLNOTECEvent.id("Alert_", "Tornado Warning"));
        }

        [Fact]
        public void EnableDisableFollowsTheHostAndIsKept()
        {
            using HostSide host = new HostSide();
            GateDriver d = driver(host, "enable");
            CPLLCSDKExtensionUIEnableDisable control = new CPLLCSDKExtensionUIEnableDisable(d, "EnableDisable", 0);
            control.establishAttributes();
            control.retrieveAttributes();
            control.establishProperties();
            control.establishActions();
            control.establishEvents();
            control.initializeUI();
            List<bool> seen = new List<bool>();
            // seen records each state the link reports. With the device unavailable, setting false
            // and then Enable are expected to give false, false, true, false in that order.
            CPLLCSDKExtensionBase.linkEnableDisable(d, control, d.Device, seen.Add, null, null, "test");
            d.Device.isAvailable = false;
            Assert.True(d.SetPropertyValue("EnableDisable", new DriverEntityValue(false)));
            Assert.True(d.DoCommand("EnableDisable.Enable", null));
            Assert.Equal(new[] { false, false, true, false }, seen);
            Assert.Equal(new[] { "EnableDisable.Disabled", "EnableDisable.Enabled" }, host.events);
            d.DoCommand("EnableDisable.Disable", null);

            // A new control with the same id reads back the last state kept, disabled.
            CPLLCSDKExtensionUIEnableDisable again = new CPLLCSDKExtensionUIEnableDisable(d, "EnableDisable", 0);
            again.retrieveAttributes();
            Assert.False(again.State);
            // Disposing withdraws the control's commands.
            control.Dispose();
            Assert.DoesNotContain("EnableDisable.Enable", d.CommandIds);
            d.Dispose();
        }

        [Fact]
        public void PinCodeGuardsButtonsUntilTheRightPin()
        {
            using HostSide host = new HostSide();
            // promptPin is turned on through the settings callback so the PIN items exist.
            GateDriver d = host.watch(new GateDriver(host.dir, "pin", new Gate(), s => s.promptPin = true));
            HostSide.apply(d.ConfigurationController, "Device", "PIN Code", "1234", "PIN Expire", 0);
            CPLLCSDKExtensionUIPinCode pin = new CPLLCSDKExtensionUIPinCode(d, d.Device, d.Settings, 20);
            pin.retrieveAttributes();
            pin.establishProperties();
            pin.establishActions();
            pin.establishEvents();
            CPLLCSDKExtensionBase.linkPinCode(d, pin, d.Settings, d.Device, null, null, "test");
            pin.initializeUI();
            int pressed = 0;
            CPLLCSDKExtensionUIButton open = new CPLLCSDKExtensionUIButton(d, new CPLLCSDKUIXButton { id = "OpenButton", text = "Open" });
            CPLLCSDKExtensionBase.linkButton(d, d.Settings, d.Device, open, pin, () => pressed++, null, null, "test");

            // While locked, a press does not reach the callback. The page then holds a PinEntry
            // whose id is PIN plus the control's number, 20.
            d.DoCommand("OpenButton", null);
            XDocument page = XDocument.Parse(d.PropertyValues["UI Device Page"].AsString());
            Assert.Equal("PIN20", page.Descendants("PinEntry").Single().Attribute("id").Value);
            // A wrong PIN keeps the control locked and raises PIN.Rejected.
            d.SetPropertyValue("PIN Entry", new DriverEntityValue("0000"));
            Assert.Equal("Wrong PIN", d.PropertyValues["PIN Message"].AsString());
            Assert.True(pin.isLocked);
            d.SetPropertyValue("PIN Entry", new DriverEntityValue("1234"));
            Assert.False(d.PropertyValues["PIN Locked"].AsBool());
            // Only this press counts. After PIN.Lock the next press is blocked again, so pressed
            // ends at 1.
            d.DoCommand("OpenButton", null);
            d.DoCommand("PIN.Lock", null);
            d.DoCommand("OpenButton", null);
            Assert.Equal(1, pressed);
            Assert.True(d.heardFromHome);
            Assert.Equal(new[] { "PIN.Rejected", "PIN.Unlocked" }, host.events);
            d.Dispose();
        }

        [Fact]
        public void SubLightControlsSendTheLightsNewState()
        {
            using HostSide host = new HostSide();
            GateDriver d = driver(host, "sublight");
            Lights lights = new Lights();
            // A level of 0.456 shows as 46 (45.6 rounded).
            SOLNOTECSubLight dimmed = new SOLNOTECSubLight(lights, "Light1", true) { level = 0.456 };
            SOLNOTECSubLight plain = new SOLNOTECSubLight(lights, "Light2", false) { isOn = true };
            CPLLCSDKExtensionUIToggleSlider<long> slider = new CPLLCSDKExtensionUIToggleSlider<long>(d, "Light1");
            CPLLCSDKExtensionUIToggleSwitch toggle = new CPLLCSDKExtensionUIToggleSwitch(d, "Light2");
            CPLLCSDKExtensionBase.linkSubLight(d, d.Settings, lights, () => dimmed, "Light1", true, slider, null, null, null, "test");
            CPLLCSDKExtensionBase.linkSubLight(d, d.Settings, lights, () => plain, "Light2", false, null, toggle, null, null, "test");
            Assert.Equal(46, d.PropertyValues["Light1"].AsLong());
            Assert.True(d.PropertyValues["Light2"].AsBool());

            // Setting the slider to 0 turns the light off, which shows as "Off" in the live value
            // and 0 in the property.
            d.SetPropertyValue("Light1", new DriverEntityValue(0));
            d.SetPropertyValue("Light2", new DriverEntityValue(false));
            Assert.Equal(new[] { "Light1:False", "Light2:False" }, lights.set);
            Assert.Equal("Off", d.ConfigurationController.LiveValues["Light1"].AsString());
            Assert.Equal(0, d.PropertyValues["Light1"].AsLong());
            d.Dispose();
        }

        sealed class Lights : SOLNOTECRelayLightsDevice
        {
            public readonly List<string> set = new List<string>();
            /// <summary>
            /// Records each light sent as id and on state, in order.
            /// </summary>
            public override void setLight(SOLNOTECSubLight light) { set.Add(light.id + ":" + light.isOn); }
        }
    }
}
