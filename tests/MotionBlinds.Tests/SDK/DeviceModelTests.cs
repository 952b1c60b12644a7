/*
 * Rules of the device models and pages that the platform's end-to-end tests do not reach: the
 * native shade's state and position mapping, its command routing and licence refusal, and the
 * tri-state page's commanded travel. The owner is a child entity as the platform builds one.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace MotionBlinds.Tests
{
    public class DeviceModelTests
    {
        /// <summary>
        /// A paired child's entity, built for a device model; a page is driven as the paired children drive theirs.
        /// </summary>
        sealed class DeviceChild : CPLLCSDKExtensionBase
        {
            /// <summary>
            /// When set, completing configuration sets this page up, and updates and initialization
            /// go to the page instead of the base.
            /// </summary>
            public CPLLCSDKDevicePage page;

            /// <summary>
            /// A child with no data directory and no logger. It is its own base and entity, not an
            /// extension, and enabled; the settings callback runs last so it can override these
            /// values.
            /// </summary>
            public DeviceChild(SOLNOTECBaseDevice device, Action<CPLLCSDKDeviceSettings> settings = null)
                : base(new DriverControllerCreationArgs(null), new DriverImplementationResources(null, new DriverInitLogger()), device.ID)
            {
                Base = this;
                Entity = this;
                Device = device;
                Settings.isExtension = false;
                isEnabled = true;
                settings?.Invoke(Settings);
            }

            /// <summary>
            /// Exposes the protected apply so that a model or page can take it as its apply
            /// callback.
            /// </summary>
            public ConfigurationItemErrors Apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string step, IDictionary<string, DriverEntityValue?> values)
            {
                return ApplyConfigurationItems(action, step, values);
            }

            protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
            {
                base.ApplyConfigurationItems(action, stepId, values);
                // Once eDict is empty and a page is attached, the page is set up in a fixed order:
                // attributes, actions, events, initialization, then onEnd.
                if ((eDict.Count == 0) && (page != null))
                {
                    page.RetrieveAttributes();
                    page.establishActions();
                    page.establishEvents();
                    page.handleInitialization();
                    onEnd();
                }
                return handleApplyConfigurationItemsReturn();
            }

            /// <summary>
            /// Without a page the base update runs; with one, the page redraws instead.
            /// </summary>
            public override void onUpdate() { if (page == null) base.onUpdate(); else page.updateUI(); }
            public override void onInitialize() { page?.updateUIInitialize(); }

            public bool Run(string command, params object[] nameValue) => DoCommand(command, HostSide.args(nameValue));
        }

        /// <summary>
        /// Records each command the model routes to it. Open and close also set the move state; the
        /// other commands leave it unchanged.
        /// </summary>
        internal class TestCover : SOLNOTECCoverDevice
        {
            public readonly List<string> ran = new List<string>();

            public TestCover(bool tilt = true)
            {
                ID = "cover"; Name = "Cover";
                // Without tilt there is no jog either; stop and transition are always on.
                hasTilt = tilt; hasJog = tilt; hasStop = true; hasTransition = true;
            }

            public override void setOpen() { ran.Add("open"); state = SOLNOTECMoveState.opening; }
            public override void setClose() { ran.Add("close"); state = SOLNOTECMoveState.closing; }
            public override void setStop() { ran.Add("stop"); }
            public override void setPosition(double value) { ran.Add("position " + value); }
            public override void setTiltPosition(double value) { ran.Add("tilt " + value); }
            public override void setTiltOpen() { ran.Add("tilt open"); }
            public override void setTiltClose() { ran.Add("tilt close"); }
            public override void setFavorite() { ran.Add("favorite"); }
            public override void saveFavorite() { ran.Add("save favorite"); }
            public override void setJogOpen() { ran.Add("jog open"); }
            public override void setJogClose() { ran.Add("jog close"); }
        }

        static (DeviceChild, CPLLCSDKDeviceShade) shade(TestCover cover, bool position)
        {
            // No UI, and the transition prompt follows the cover. The model receives the child's
            // apply callback and is linked last.
            DeviceChild child = new DeviceChild(cover, (s) => { s.hasUi = false; s.promptTransition = cover.hasTransition; });
            CPLLCSDKDeviceShade model = new CPLLCSDKDeviceShade(child, cover) { hasPosition = position };
            model.establishAttributes(child.Apply);
            model.Link();
            return (child, model);
        }

        /// <summary>
        /// Rows: 0.456 rounds to 46 percent and tilt 0.5 to 50; 1.0 with opened shows 100; a cover
        /// without position publishes neither Position nor Tilt and refuses Set Position.
        /// </summary>
        [Theory]
        [InlineData(0.456, 0.5, SOLNOTECMoveState.closing, true, 46L, "closing")]
        [InlineData(1.0, 0.0, SOLNOTECMoveState.opened, true, 100L, "opened")]
        [InlineData(0.3, 0.2, SOLNOTECMoveState.stopped, false, null, "stopped")]
        public void ShadePublishesPositionTiltAndMoveStateEvenWhileInitializing(double position, double tilt, SOLNOTECMoveState state, bool hasPosition, long? percent, string shown)
        {
            TestCover cover = new TestCover(hasPosition);
            (DeviceChild child, CPLLCSDKDeviceShade model) = shade(cover, hasPosition);
            // Transition Open 7 is stored on the cover as 7000. The child still counts as
            // initializing, which must not hold back the update below.
            Assert.Null(HostSide.apply(child.ConfigurationController, "Device", "Transition Open", 7));
            Assert.True(child.initializing);
            Assert.Equal(7000, cover.transitionOpen);

            cover.position = position; cover.tilt = tilt; cover.state = state;
            model.Update();
            IReadOnlyDictionary<string, DriverEntityValue> values = child.PropertyValues;
            Assert.Equal(shown, values["Move State"].AsString());
            Assert.True(values["Is Online"].AsBool());
            Assert.Equal(percent, values.ContainsKey("Position") ? values["Position"].AsLong() : (long?)null);
            Assert.Equal(hasPosition ? (long?)Math.Round(tilt * 100) : null, values.ContainsKey("Tilt") ? values["Tilt"].AsLong() : (long?)null);
            // Set Position is accepted only when the model has a position.
            Assert.Equal(hasPosition, child.Run("Set Position", "position", 40));
            child.Dispose();
        }

        [Fact]
        public void ShadeRoutesCommandsToTheCoverAndRefusesThemUnlicensed()
        {
            TestCover cover = new TestCover();
            (DeviceChild child, CPLLCSDKDeviceShade model) = shade(cover, true);
            // 140 percent reaches the cover as 1, the top of its range, and tilt 25 reaches it as
            // 0.25.
            Assert.True(child.Run("Set Position", "position", 140));
            Assert.True(child.Run("Set Tilt", "tilt", 25));
            foreach (string c in new[] { "Open", "Close", "Stop", "Tilt Open", "Tilt Close", "Jog Open", "Jog Close" }) Assert.True(child.Run(c));
            // Set Position without its argument is refused and calls no cover method.
            Assert.False(child.Run("Set Position"));
            Assert.Equal(new[] { "position 1", "tilt 0.25", "open", "close", "stop", "tilt open", "tilt close", "jog open", "jog close" }, cover.ran);
            // A routed command marks the child as heard from home.
            Assert.True(child.heardFromHome);

            // While unlicensed, commands are refused before reaching the cover (still nine calls),
            // and the child shows offline with License Expired.
            model.licenseStateChanged(false);
            Assert.False(child.Run("Open"));
            Assert.Equal(9, cover.ran.Count);
            Assert.False(child.PropertyValues["Is Online"].AsBool());
            Assert.Equal("License Expired", child.PropertyValues["Status"].AsString());
            model.licenseStateChanged(true);
            // With the licence back, an unavailable cover shows Offline but still accepts
            // commands.
            cover.isAvailable = false;
            model.Update();
            Assert.Equal("Offline", child.PropertyValues["Status"].AsString());
            Assert.True(child.Run("Open"));

            // After the model is disposed, commands are refused and its Move State property is
            // gone.
            model.Dispose();
            Assert.False(child.Run("Open"));
            Assert.DoesNotContain("Move State", child.Properties.Keys);
            child.Dispose();
        }

        [Fact]
        public void TriStatePageShowsCommandedTravelUntilTheDeviceReportsAndClosesAgainByItself()
        {
            TestCover cover = new TestCover { hasPosition = true, position = 0.5 };
            DeviceChild child = new DeviceChild(cover, (s) =>
            {
                s.uiOpen = "o"; s.uiOpening = "opening"; s.uiOpenFeedback = "open"; s.hasOpen = true;
                s.uiClose = "c"; s.uiClosing = "closing"; s.uiCloseFeedback = "closed"; s.hasClose = true;
                s.promptAuto = true; s.promptTransition = true;
            });
            List<string> events = new List<string>();
            // Collects the event ids the page raises, in order.
            child.EventRaised += (o, e) => events.Add(e.EventId);
            CPLLCSDKDeviceTriState page = new CPLLCSDKDeviceTriState(child, cover);
            child.page = page;
            page.establishAttributes(child.Apply);
            page.establishProperties();
            page.Link();
            Func<string> state = () => child.PropertyValues["Device State"].AsString();

            // An open transition, a zero close transition and auto enabled. Open shows opening at
            // once, then open after the transition, and then the page closes the cover by itself.
            Assert.Null(HostSide.apply(child.ConfigurationController, "Device", "Transition Open", 1, "Transition Close", 0, "Use Auto", true, "Units", 2));
            Assert.Equal(50, child.PropertyValues["Position"].AsLong());
            Assert.True(child.Run("Open"));
            Assert.Equal("opening", state());
            Assert.True(HostSide.until(() => state() == "open", 5000));
            Assert.True(HostSide.until(() => state() == "closed", 6000));
            // The automatic close reached the cover as a real close command after the open.
            Assert.Equal(new[] { "open", "close" }, cover.ran);
            // A report from the device overrides the shown state. Events are Opened, Closed, then
            // Opened again for this report.
            cover.state = SOLNOTECMoveState.opened;
            page.update();
            Assert.Equal("open", state());
            Assert.Equal(new[] { "Opened", "Closed", "Opened" }, events);
            page.Dispose();
            child.Dispose();
        }
    }
}
