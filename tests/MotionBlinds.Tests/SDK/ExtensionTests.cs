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
    public class ExtensionTests
    {
        [Fact]
        public void DriverSetupAppliesChecksPollsSavesAndResends()
        {
            using HostSide host = new HostSide();
            Gate gate = new Gate(1, 1);
            GateDriver first = new GateDriver(host.dir, "setup", gate);
            first.nd.storeSaved("STATE", true, null);
            first.Dispose();

            GateDriver driver = host.watch(new GateDriver(host.dir, "setup", gate));
            List<string> ids = driver.ConfigurationController.Args.Definition.Items.Select(i => i.Id).ToList();
            Assert.Equal(new[] { "Connection", "Device" }, driver.ConfigurationController.Args.Definition.Steps.Select(s => s.Id));
            Assert.Subset(new HashSet<string>(ids), new HashSet<string> { "IP Address", "Port", "Learn More", "Polling Interval", "Polling Enabled", "Shade Transition" });

            Assert.Null(HostSide.defaults(driver.ConfigurationController));
            Assert.True(gate.isOn);
            Assert.Equal(5000, gate.transitionOpen);
            ConfigurationItemErrors errors = HostSide.apply(driver.ConfigurationController, "Connection", "IP Address", "gate.local");
            Assert.Equal("Enter a valid IP address", errors.ItemErrors["IP Address"]);

            int polls = gate.polls;
            Assert.Null(HostSide.apply(driver.ConfigurationController, "Device", "IP Address", "10.0.0.7", "Polling Interval", 900));
            Assert.True(HostSide.until(() => gate.polls > polls, 5000));
            Assert.True(driver.Properties.ContainsKey("Is Online"));
            Assert.True(host.values("Is Online").Last().AsBool());
            int tiles = host.values("Tile Text").Count;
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
            Assert.True(driver.SetPropertyValue("Speed", new DriverEntityValue("7")));
            Assert.Equal(new[] { "Open:3", "Speed:7" }, driver.ran);
            Assert.Equal(new[] { "Opened" }, host.events);
            Assert.Equal(7, driver.PropertyValues["Speed"].AsLong());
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
            driver.resendOnline();
            Assert.Equal(new[] { false, true }, host.values("Is Online").Skip(before).Select(v => v.AsBool()));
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
        static CPLLCIO io(string dir, string id, Dictionary<string, ICPLLCAttribute> attributes = null)
        {
            return new CPLLCIO(attributes ?? new Dictionary<string, ICPLLCAttribute>(), DataDrivenConfigurationControllerArgs.FromResources(
                new Crestron.DeviceDrivers.EntityModel.DriverControllerCreationArgs(dir), null, id));
        }

        static Dictionary<string, DriverEntityValue?> values(params object[] idValue)
        {
            Dictionary<string, DriverEntityValue?> v = new Dictionary<string, DriverEntityValue?>();
            for (int i = 0; i < idValue.Length; i += 2) { v[(string)idValue[i]] = idValue[i + 1] == null ? (DriverEntityValue?)null : DriverEntityValue.From(idValue[i + 1]); }
            return v;
        }

        [Fact]
        public void ValuesReadAsDefaultsUntilAppliedAndTrackChanges()
        {
            Dictionary<string, ICPLLCAttribute> attributes = new Dictionary<string, ICPLLCAttribute>();
            CPLLCIO nd = io(null, "values", attributes);
            nd.addString("Key", "Key", "Key", "abc", true, false);
            nd.addMissingUI(false, true, false, false, true);
            Assert.Equal("abc", nd.getString("Key"));
            Assert.True(nd.getBool("Navigation Room"));
            Assert.Null(nd.getString("Nothing"));
            Assert.DoesNotContain(nd.Args.Definition.Items, i => i.Id == "Navigation Room");

            nd.Update(values("Key", "abc"));
            Assert.True(nd.wasReceived("Key"));
            Assert.False(attributes["Key"].Changed);
            nd.Update(values("Key", "xyz"));
            Assert.True(attributes["Key"].Changed);
            Assert.Equal("xyz", nd.getString("Key"));
            nd.Update(values("Key", null));
            Assert.Equal("abc", nd.getString("Key"));
            nd.Update(values());
            Assert.False(nd.wasReceived("Key"));
            Assert.Equal("abc", nd.getString("Key"));
        }

        [Theory]
        [InlineData(5, true, 30)]
        [InlineData(120, true, 120)]
        [InlineData(9000, true, 3600)]
        [InlineData(120, false, 0)]
        public void PollingSecondsAreClampedToTheItemAndOffWhenDisabled(long applied, bool enabled, int seconds)
        {
            CPLLCIO nd = io(null, "polling");
            Assert.Equal(0, nd.getPollingSeconds());
            nd.addPolling(300, 30, 3600, true, "Polling", "Seconds", null);
            nd.Update(values("Polling Interval", applied, "Polling Enabled", enabled));
            Assert.Equal(seconds, nd.getPollingSeconds());
        }

        [Fact]
        public void ErrorsGoOnTheRegisteredItemsElseTheUsualOnesElseTheirOwnName()
        {
            CPLLCIO nd = io(null, "errors");
            nd.establishIP("", 80, "", "", true);
            nd.addString("Key", "Key", "Key", "", true, false);
            nd.errorsOn("invalidToken", new[] { "Key" });
            Dictionary<string, string> errors = new Dictionary<string, string>();
            CPLLCIO.invalidToken(errors, nd);
            CPLLCIO.invalidUsernamePassword(errors, nd);
            CPLLCIO.invalidURL(errors, null);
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
            CPLLCIO nd = io(dir, id);
            nd.addSaved("List", string.Empty);
            int stored = 0;
            nd.holdSaved();
            nd.storeSaved("List", "a|b", () => stored++);
            Assert.Equal("a|b", nd.getSaved("List", string.Empty));
            Assert.Equal(string.Empty, io(dir, id).getSaved("List", string.Empty));
            nd.releaseSaved();
            Assert.Equal(1, stored);
            Assert.False(nd.isHolding);
            Assert.Equal("a|b", io(dir, id).getSaved("List", string.Empty));
            Assert.Equal(withDirectory, System.IO.Directory.Exists(host.dir));

            nd.holdSaved();
            nd.stopSavedLater();
            nd.storeSaved("List", "c", null);
            nd.releaseSaved();
            nd.storeSaved("List", "d", null);
            Assert.Equal("c", io(dir, id).getSaved("List", string.Empty));
        }

        [Fact]
        public void LiveValuesReachTheControllerAndAreResent()
        {
            CPLLCIO nd = io(null, "live");
            nd.addDisplay("Display1", "Status", "Display", "idle");
            nd.setLive("Display1", "moving");
            DelegateDataDrivenConfigurationController c = new DelegateDataDrivenConfigurationController(nd.Args, (a, s, v) => null, null, null);
            nd.ConfigurationController = c;
            Assert.Empty(c.LiveValues);
            nd.resendLive();
            Assert.Equal("moving", c.LiveValues["Display1"].AsString());
            SOLNOTECRelayLightsDevice lights = new SOLNOTECRelayLightsDevice();
            nd.sendProperty(new SOLNOTECSubLight(lights, "Display1", true).setState(true));
            Assert.Equal("100%", c.LiveValues["Display1"].AsString());
        }

        [Fact]
        public void DeclaredItemsAreFilledInAndReplacedById()
        {
            CPLLCIO nd = io(null, "fill");
            nd.addStep("One");
            nd.addControlsClose("icShadesClosed", "Close", "Close", "Closed");
            nd.addControlsClose("icDrapesClosed", "Close", "Close", "Closed");
            nd.addList("Mode", "", "Mode", null, new[] { "Auto", "Manual" }, false);
            nd.addCrestronIcons();
            CPLLCIO.fillIn(nd.Args.Definition.Items);
            Assert.Equal(ConfigurationItemKind.List, nd.Args.Definition.Items.Single(i => i.Id == "UI Icon Close").Kind);
            Assert.Single(nd.Args.Definition.Items, i => i.Id == "UI Icon Close");
            Assert.Equal("Auto", nd.Args.Definition.Items.Single(i => i.Id == "Mode").Default?.AsString());
            Assert.Equal("Mode", nd.Args.Definition.Items.Single(i => i.Id == "Mode").Label);
            Assert.Equal("One", nd.Args.Definition.Items.Single(i => i.Id == "Mode").StepId);
        }
    }

    public class OwnerPartsTests
    {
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
            SOLNOTECChangeEvent rain = SOLNOTECChangeEvent.create(d, "RainStarted", "Rain started", "RainStopped", "Rain stopped", null, null);
            rain.Update(false);
            rain.Update(true);
            rain.Update(true);
            rain.Update(false);
            rain.Update(true);
            rain.Reset();
            rain.Update(true);
            Assert.Equal(new[] { "RainStarted", "RainStopped", "RainStarted", "RainStarted" }, host.events);
            SOLNOTECEvent.Remove(d, "RainStarted");
            rain.Update(false);
            rain.Update(true);
            Assert.Equal(5, host.events.Count);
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
            CPLLCSDKExtensionBase.linkEnableDisable(d, control, d.Device, seen.Add, null, null, "test");
            d.Device.isAvailable = false;
            Assert.True(d.SetPropertyValue("EnableDisable", new DriverEntityValue(false)));
            Assert.True(d.DoCommand("EnableDisable.Enable", null));
            Assert.Equal(new[] { false, false, true, false }, seen);
            Assert.Equal(new[] { "EnableDisable.Disabled", "EnableDisable.Enabled" }, host.events);
            d.DoCommand("EnableDisable.Disable", null);

            CPLLCSDKExtensionUIEnableDisable again = new CPLLCSDKExtensionUIEnableDisable(d, "EnableDisable", 0);
            again.retrieveAttributes();
            Assert.False(again.State);
            control.Dispose();
            Assert.DoesNotContain("EnableDisable.Enable", d.CommandIds);
            d.Dispose();
        }

        [Fact]
        public void PinCodeGuardsButtonsUntilTheRightPin()
        {
            using HostSide host = new HostSide();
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

            d.DoCommand("OpenButton", null);
            XDocument page = XDocument.Parse(d.PropertyValues["UI Device Page"].AsString());
            Assert.Equal("PIN20", page.Descendants("PinEntry").Single().Attribute("id").Value);
            d.SetPropertyValue("PIN Entry", new DriverEntityValue("0000"));
            Assert.Equal("Wrong PIN", d.PropertyValues["PIN Message"].AsString());
            Assert.True(pin.isLocked);
            d.SetPropertyValue("PIN Entry", new DriverEntityValue("1234"));
            Assert.False(d.PropertyValues["PIN Locked"].AsBool());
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
            SOLNOTECSubLight dimmed = new SOLNOTECSubLight(lights, "Light1", true) { level = 0.456 };
            SOLNOTECSubLight plain = new SOLNOTECSubLight(lights, "Light2", false) { isOn = true };
            CPLLCSDKExtensionUIToggleSlider<long> slider = new CPLLCSDKExtensionUIToggleSlider<long>(d, "Light1");
            CPLLCSDKExtensionUIToggleSwitch toggle = new CPLLCSDKExtensionUIToggleSwitch(d, "Light2");
            CPLLCSDKExtensionBase.linkSubLight(d, d.Settings, lights, () => dimmed, "Light1", true, slider, null, null, null, "test");
            CPLLCSDKExtensionBase.linkSubLight(d, d.Settings, lights, () => plain, "Light2", false, null, toggle, null, null, "test");
            Assert.Equal(46, d.PropertyValues["Light1"].AsLong());
            Assert.True(d.PropertyValues["Light2"].AsBool());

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
            public override void setLight(SOLNOTECSubLight light) { set.Add(light.id + ":" + light.isOn); }
        }
    }
}
