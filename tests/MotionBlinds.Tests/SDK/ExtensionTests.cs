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
            Assert.True(HostSide.until(() => gate.polls > polls, 2500));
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
}
