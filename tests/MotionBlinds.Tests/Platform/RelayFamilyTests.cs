/*
 * The relay family paired by a hub platform on the host stand-in: the outlet (page, actions,
 * events) and its "Use as Light" choice that swaps it to a light and back, and the light. The
 * hub's relays and lights (the caller's part) record what they were asked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace MotionBlinds.Tests
{
    public class RelayFamilyTests
    {
        /// <summary>A hub's relay: setOn records the request and reports the new state.</summary>
        public class Relay : SOLNOTECRelayDevice
        {
            public readonly ConcurrentQueue<bool> asked = new ConcurrentQueue<bool>();
            public Relay(string id) { ID = id; Name = "Relay " + id; isAvailable = true; isInitialized = true; }
            public override void setOn(bool on) { asked.Enqueue(on); isOn = on; }
        }

        class Lamp : SOLNOTECLightDevice
        {
            public readonly ConcurrentQueue<string> asked = new ConcurrentQueue<string>();
            public Lamp() { ID = "lamp"; Name = "Lamp"; isAvailable = true; isDimmable = isColor = isCCT = true; }
            public override void setOn(bool on) { asked.Enqueue("on " + on); }
            public override void setLevel(double value) { asked.Enqueue("level " + value); }
            public override void setColor(string rgb) { asked.Enqueue("color " + rgb); }
            public override void setColorTemperature(long kelvin) { asked.Enqueue("kelvin " + kelvin); }
        }

        internal static Dictionary<string, DriverEntityValue> args(params object[] kv)
        {
            Dictionary<string, DriverEntityValue> d = new Dictionary<string, DriverEntityValue>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = DriverEntityValue.From(kv[i + 1]);
            return d;
        }

        internal static DriverEntityValue value(ConfigurableDriverEntity c, string id) => c.Entity.PropertyValues[id];
        internal static DeviceUxCategory category(HubHost h, string id) => h.platform.ManagedDevices[id].UxCategory;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_outlet_toggles_and_turns_off_from_the_host_and_shows_what_the_hub_reports(bool powerRelays)
        {
            using (HubHost h = new HubHost(false, false, powerRelays ? new[] { TestPlatform.PowerRelays } : new string[0]))
            {
                h.configure();
                Relay r = new Relay("o1");
                h.platform.pair(r, p => new CPLLCSDKPairedOutlet(p, r));
                ConfigurableDriverEntity c = h.child("o1");
                HostSide host = new HostSide();
                host.watch(c.Entity);
                Assert.Null(h.setup(c));
                // "Use as Light" is offered only by a platform that keeps power relays.
                Assert.Equal(powerRelays, c.ConfigurationController.Args.Definition.Items.Any(i => i.Id == "Dynamic"));
                Assert.True(c.Entity.DoCommand("Toggle", args()));
                Assert.True(c.Entity.DoCommand("Toggle", args()));
                r.isOn = true;
                h.platform.update(r);
                Assert.True(value(c, "Is On").AsBool());
                Assert.True(c.Entity.DoCommand("Off", args()));
                Assert.Equal(new[] { true, false, false }, r.asked);
                Assert.Equal("TurnedOn,TurnedOff,TurnedOn,TurnedOff", string.Join(",", host.events));
                Assert.Equal(DeviceUxCategory.Outlet, category(h, "o1"));
            }
        }

        [Fact]
        public void An_outlet_with_Use_Auto_turns_off_again_after_its_delay_and_without_a_delay_stays_on()
        {
            using (HubHost h = new HubHost())
            {
                h.configure();
                Relay timed = new Relay("t"), untimed = new Relay("u");
                foreach (Relay r in new[] { timed, untimed })
                {
                    h.platform.pair(r, p => new CPLLCSDKPairedOutlet(p, r));
                    ConfigurableDriverEntity c = h.child(r.ID);
                    Assert.Null(h.setup(c, "Device", "Use Auto", true, "Units", r == timed ? 1L : 0L));
                    Assert.True(c.Entity.DoCommand("On", args()));
                }
                Assert.True(HostSide.until(() => !timed.isOn));
                Assert.Equal(new[] { true, false }, timed.asked);
                Assert.Equal(new[] { true }, untimed.asked);
            }
        }

        [Fact]
        public void Use_as_light_turns_the_outlet_into_a_light_of_its_relay_and_unchecking_it_turns_it_back()
        {
            using (HubHost h = new HubHost(false, false, TestPlatform.PowerRelays))
            {
                h.configure();
                Relay r = new Relay("o1");
                h.platform.pair(r, p => new CPLLCSDKPairedOutlet(p, r));
                Assert.Null(h.setup(h.child("o1"), "Device", "Dynamic", true));
                Assert.Equal("o1", h.platform.io.getSaved<string>(TestPlatform.PowerRelays, null));
                // The target of the 5 s debounce; the swap itself waits 2 s between unpair and re-pair.
                h.platform.invoke("touchRelays");
                CPLLCSDKPairedLight light = h.child<CPLLCSDKPairedLight>("o1");
                Assert.Same(r, Assert.IsType<SOLNOTECRelayAsLight>(light.Light).Relay);
                Assert.Equal(DeviceUxCategory.Light, category(h, "o1"));
                ConfigurableDriverEntity c = h.child("o1");
                Assert.Null(h.setup(c));
                Assert.True(c.Entity.DoCommand("On", args()));
                h.platform.update(r);
                Assert.Equal(new[] { true }, r.asked);
                Assert.True(value(c, "Is On").AsBool());
                Assert.Null(h.setup(c, "Device", "Dynamic", false));
                Assert.Equal(string.Empty, h.platform.io.getSaved<string>(TestPlatform.PowerRelays, null));
                h.platform.invoke("touchRelays");
                Assert.NotNull(h.child<CPLLCSDKPairedOutlet>("o1"));
                Assert.Equal(DeviceUxCategory.Outlet, category(h, "o1"));
                Assert.Equal(new[] { "o1", "o1", "o1" }, h.added);
            }
        }

        [Fact]
        public void Relays_kept_as_lights_pair_as_lights_after_a_restart_and_turn_back_into_their_own_kind()
        {
            using (HubHost h = new HubHost(false, false, TestPlatform.PowerRelays))
            {
                h.configure();
                Relay[] relays = { new Relay("a"), new Relay("b"), new Relay("c") };
                foreach (Relay x in relays)
                {
                    h.platform.pair(x, p => new CPLLCSDKPairedOutlet(p, x));
                    h.setup(h.child(x.ID), "Device", "Dynamic", true);
                }
                h.restart();
                h.configure();
                h.platform.pair(relays[0], p => new CPLLCSDKPairedOutlet(p, relays[0]));
                h.platform.pair(relays[1], p => new CPLLCSDKPairedSwitch(p, relays[1]));
                // A switch that follows presence is not plain, so it is never shown as a light.
                h.platform.pair(relays[2], p => new CPLLCSDKPairedSwitch(p, relays[2], false, new SOLNOTECPresenceMonitor(relays[2])));
                Assert.Equal(new[] { DeviceUxCategory.Light, DeviceUxCategory.Light, DeviceUxCategory.Outlet }, relays.Select(x => category(h, x.ID)));
                h.setup(h.child("b"), "Device", "Dynamic", false);
                h.platform.invoke("touchRelays");
                Assert.True(h.child<CPLLCSDKPairedSwitch>("b").isPlain);
            }
        }

        [Fact]
        public void A_light_takes_level_colour_and_temperature_from_the_host_and_shows_what_the_hub_reports()
        {
            using (HubHost h = new HubHost())
            {
                h.configure();
                Lamp l = new Lamp();
                h.platform.establish(l, p => new CPLLCSDKPairedLight(p, l));
                ConfigurableDriverEntity c = h.child("lamp");
                Assert.Null(h.setup(c));
                Assert.True(c.Entity.DoCommand("On", args()));
                Assert.True(c.Entity.DoCommand("Set Level", args("level", 40)));
                Assert.True(c.Entity.DoCommand("Set Color", args("color", "#102030")));
                Assert.True(c.Entity.DoCommand("Set Color Temperature", args("kelvin", 2700)));
                Assert.Equal("on True|level 0.4|color #102030|kelvin 2700", string.Join("|", l.asked));
                l.isOn = true; l.level = 0.25; l.color = "#A0B0C0"; l.colorTemperature = 2700;
                h.platform.update(l);
                Assert.Equal((true, 25L, "#A0B0C0", 2700L), (value(c, "Is On").AsBool(), value(c, "Level").AsLong(), value(c, "Color").AsString(), value(c, "Color Temperature").AsLong()));
                Assert.Equal(DeviceUxCategory.Light, category(h, "lamp"));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void A_lights_IsLicensed_follows_the_licence_and_without_it_commands_and_updates_stop(int trial)
        {
            using (HubHost h = new HubHost())
            {
                h.configure();
                Lamp l = new Lamp();
                // 0: unlicensed when paired; 1: the trial runs out after pairing.
                if (trial == 0) h.platform.trial(0);
                h.platform.establish(l, p => new CPLLCSDKPairedLight(p, l));
                ConfigurableDriverEntity c = h.child("lamp");
                h.setup(c);
                if (trial == 1)
                {
                    Assert.True(value(c, "IsLicensed").AsBool());
                    h.platform.trial(1);
                    Assert.True(HostSide.until(() => !value(c, "IsLicensed").AsBool()));
                }
                Assert.False(value(c, "IsLicensed").AsBool());
                Assert.False(c.Entity.DoCommand("On", args()));
                l.isOn = true;
                h.platform.update(l);
                Assert.Equal((0, false), (l.asked.Count, value(c, "Is On").AsBool()));
            }
        }
    }
}
