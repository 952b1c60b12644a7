/*
 * The relay family paired by a hub platform on the host stand-in: the outlet (page, actions,
 * events) and its "Use as Light" choice that swaps it to a light and back, the light, the switch
 * with its presence monitor, the person and zone inputs and the relay list. The hub's relays and
 * lights (the caller's part) record what they were asked.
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
using SOLNOTEC.Tests.Support;
using Xunit;
using static MotionBlinds.Tests.HostSide;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// The tests pair relay-family children on a HubHost and drive them from the host side. They
    /// check the relay's queued requests together with the events that HostSide.watch records.
    /// Licence and presence cases check what the child refuses or ignores.
    /// </summary>
    public class RelayFamilyTests
    {
        /// <summary>A hub's relay: setOn records the request and reports the new state.</summary>
        public class Relay : SOLNOTECRelayDevice
        {
            /// <summary>
            /// The queue keeps the order of on/off requests. The auto-off request arrives while the
            /// test thread is polling, so writes and reads can overlap.
            /// </summary>
            public readonly ConcurrentQueue<bool> asked = new ConcurrentQueue<bool>();
            /// <summary>
            /// The name is built from the id, e.g. "Relay r1", which the relay list shows for a
            /// slot with no name of its own.
            /// </summary>
            public Relay(string id) { ID = id; Name = "Relay " + id; isAvailable = true; isInitialized = true; }
            public override void setOn(bool on) { asked.Enqueue(on); isOn = on; }
        }

        /// <summary>
        /// The setters only record what was asked and leave the lamp's state unchanged. The tests
        /// set the state fields themselves and call update, so what the host shows comes from the
        /// reported state alone.
        /// </summary>
        class Lamp : SOLNOTECLightDevice
        {
            public readonly ConcurrentQueue<string> asked = new ConcurrentQueue<string>();
            public Lamp() { ID = "lamp"; Name = "Lamp"; isAvailable = true; isDimmable = isColor = isCCT = true; }
            public override void setOn(bool on) { asked.Enqueue("on " + on); }
            public override void setLevel(double value) { asked.Enqueue("level " + value); }
            public override void setColor(string rgb) { asked.Enqueue("color " + rgb); }
            public override void setColorTemperature(long kelvin) { asked.Enqueue("kelvin " + kelvin); }
        }

        /// <summary>
        /// Indexes the properties directly, so a missing property throws instead of returning null
        /// as the helper in ChildrenTests does.
        /// </summary>
        internal static DriverEntityValue value(ConfigurableDriverEntity c, string id) => c.Entity.PropertyValues[id];
        internal static DeviceUxCategory category(HubHost h, string id) => h.platform.ManagedDevices[id].UxCategory;

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void An_outlet_toggles_and_turns_off_from_the_host_and_shows_what_the_hub_reports(bool powerRelays)
        {
            // The power-relays setting is passed only in the true case. It decides whether the
            // "Dynamic" (Use as Light) item exists.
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
                // The relay starts off, so the two toggles ask true and then false. The externally
                // set isOn plus update adds a TurnedOn event without a request, and Off asks false
                // again.
                Assert.True(c.Entity.DoCommand("Toggle", args()));
                Assert.True(c.Entity.DoCommand("Toggle", args()));
                r.isOn = true;
                h.platform.update(r);
                Assert.True(value(c, "Is On").AsBool());
                Assert.True(c.Entity.DoCommand("Off", args()));
                Assert.Equal(new[] { true, false, false }, r.asked);
                Assert.Equal("TurnedOn,TurnedOff,TurnedOn,TurnedOff", string.Join(",", host.events));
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
                    // "Units" is 1 for the timed outlet and 0 for the untimed one, and a 0 gives
                    // no automatic off.
                    Assert.Null(h.setup(c, "Device", "Use Auto", true, "Units", r == timed ? 1L : 0L));
                    Assert.True(c.Entity.DoCommand("On", args()));
                }
                // The off request comes later on its own, so the test polls for it.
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
                // Checking "Dynamic" saves the relay's id under the power-relays setting.
                Assert.Null(h.setup(h.child("o1"), "Device", "Dynamic", true));
                Assert.Equal("o1", h.platform.io.getSaved<string>(TestPlatform.PowerRelays, null));
                // The target of the 5 s debounce; the swap itself waits 2 s between unpair and re-pair.
                h.platform.invoke("touchRelays");
                // After the swap, the same id belongs to a light whose Light is a
                // SOLNOTECRelayAsLight around the original relay, and the host sees the Light
                // category.
                CPLLCSDKPairedLight light = h.child<CPLLCSDKPairedLight>("o1");
                Assert.Same(r, Assert.IsType<SOLNOTECRelayAsLight>(light.Light).Relay);
                Assert.Equal(DeviceUxCategory.Light, category(h, "o1"));
                ConfigurableDriverEntity c = h.child("o1");
                Assert.Null(h.setup(c));
                // "On" on the light reaches the relay as a single true request. "Is On" follows
                // after update.
                Assert.True(c.Entity.DoCommand("On", args()));
                h.platform.update(r);
                Assert.Equal(new[] { true }, r.asked);
                Assert.True(value(c, "Is On").AsBool());
                // Unchecking saves an empty string. After the next touch, an outlet is paired
                // again under the same id with the Outlet category.
                Assert.Null(h.setup(c, "Device", "Dynamic", false));
                Assert.Equal(string.Empty, h.platform.io.getSaved<string>(TestPlatform.PowerRelays, null));
                h.platform.invoke("touchRelays");
                Assert.NotNull(h.child<CPLLCSDKPairedOutlet>("o1"));
                Assert.Equal(DeviceUxCategory.Outlet, category(h, "o1"));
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
                // The saved relay ids outlive the restart, so the outlet and the plain switch now
                // pair as lights.
                h.restart();
                h.configure();
                h.platform.pair(relays[0], p => new CPLLCSDKPairedOutlet(p, relays[0]));
                h.platform.pair(relays[1], p => new CPLLCSDKPairedSwitch(p, relays[1]));
                // A switch that follows presence is not plain, so it is never shown as a light.
                h.platform.pair(relays[2], p => new CPLLCSDKPairedSwitch(p, relays[2], false, new SOLNOTECPresenceMonitor(relays[2])));
                Assert.Equal(new[] { DeviceUxCategory.Light, DeviceUxCategory.Light, DeviceUxCategory.Outlet }, relays.Select(x => category(h, x.ID)));
                // Unchecking "b" and touching the relays pairs it back as its own kind, a plain
                // switch.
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
                // A host level of 40 reaches the lamp as 0.4. A reported level of 0.25 is
                // published as 25, so levels are percentages on the host side and fractions on the
                // device.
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
                // The setup result is not checked here.
                h.setup(c);
                if (trial == 1)
                {
                    Assert.True(value(c, "IsLicensed").AsBool());
                    h.platform.trial(1);
                    Assert.True(HostSide.until(() => !value(c, "IsLicensed").AsBool()));
                }
                // Without a licence, the command is refused and never reaches the lamp. An update
                // with the lamp on leaves "Is On" false.
                Assert.False(value(c, "IsLicensed").AsBool());
                Assert.False(c.Entity.DoCommand("On", args()));
                l.isOn = true;
                h.platform.update(l);
                Assert.Equal((0, false), (l.asked.Count, value(c, "Is On").AsBool()));
            }
        }

        [Fact]
        public void A_switch_follows_its_presence_monitor_until_the_user_disconnects_it()
        {
            using (HubHost h = new HubHost())
            {
                h.configure();
                Relay r = new Relay("s1");
                r.deviceEvents.Add("Double Press");
                // Present at link: that is where changes count from, so it switches nothing.
                SOLNOTECPresenceMonitor presence = new SOLNOTECPresenceMonitor(r) { isPresent = true };
                CPLLCSDKPairedSwitch made = null;
                h.platform.pair(r, p => made = new CPLLCSDKPairedSwitch(p, r, false, presence));
                ConfigurableDriverEntity c = h.child("s1");
                HostSide host = new HostSide();
                host.watch(c.Entity);
                Assert.Null(h.setup(c));
                // An update while presence is unchanged since link asks nothing. Going absent then
                // asks false, and coming back asks true.
                h.platform.update(r);
                presence.isPresent = false;
                h.platform.update(r);
                presence.isPresent = true;
                h.platform.update(r);
                // With the monitor disconnected, a later change in presence asks nothing, so the
                // log stays at false, true.
                Assert.Null(h.setup(c, "Device", "disconnectMonitor", true));
                presence.isPresent = false;
                h.platform.update(r);
                Assert.Equal(new[] { false, true }, r.asked);
                // The name is matched regardless of case against the relay's deviceEvents. A name
                // that is not listed returns false.
                Assert.True(made.deviceEvent("double press"));
                Assert.False(made.deviceEvent("Hold"));
                // The raised event id is "Event_" plus the name with its space removed.
                Assert.Contains("Event_DoublePress", host.events);
                // Disconnecting the monitor does not block commands: "Off" still reaches the
                // relay.
                Assert.True(c.Entity.DoCommand("Off", args()));
                Assert.Equal(new[] { false, true, false }, r.asked);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Person_and_zone_inputs_show_presence_and_fire_events_but_take_no_commands(bool zone)
        {
            using (HubHost h = new HubHost())
            {
                h.configure();
                Relay r = new Relay("in");
                h.platform.pair(r, p => zone ? new CPLLCSDKPairedZone(p, r) : new CPLLCSDKPairedPerson(p, r));
                ConfigurableDriverEntity c = h.child("in");
                HostSide host = new HostSide();
                host.watch(c.Entity);
                Assert.Null(h.setup(c));
                // The absent state text is kept so the check can show it changes when the relay
                // turns on, whatever the exact wording.
                string absent = value(c, "Device State").AsString();
                r.isOn = true;
                h.platform.update(r);
                Assert.True(value(c, "Is On").AsBool());
                Assert.NotEqual(absent, value(c, "Device State").AsString());
                Assert.Equal(new[] { "TurnedOn" }, host.events);
                // The only commands allowed are those whose ids start with "PIN", so these inputs
                // offer no on/off control.
                Assert.DoesNotContain(c.Entity.CommandIds, id => !id.StartsWith("PIN"));
                Assert.Equal(DeviceUxCategory.Sensor, category(h, "in"));
            }
        }

        [Fact]
        public void A_relay_list_switches_each_slots_relay_and_names_the_slots()
        {
            using (HubHost h = new HubHost())
            {
                h.configure();
                SOLNOTECBaseDevice hub = new SOLNOTECBaseDevice { ID = "list", Name = "Relays", isAvailable = true };
                Relay r0 = new Relay("r0"), r1 = new Relay("r1");
                CPLLCSDKPairedListRelays list = null;
                h.platform.pair(hub, p => list = new CPLLCSDKPairedListRelays(p, hub));
                // Slot 2 is given null, so it has no relay. It still gets a name but is not
                // counted in the tile.
                list.setRelay(0, r0);
                list.setRelay(1, r1);
                list.setRelay(2, null);
                // setDeviceName returns true when the name changes and false when the same name is
                // set again.
                Assert.True(list.setDeviceName(0, "Lamp"));
                Assert.False(list.setDeviceName(0, "Lamp"));
                ConfigurableDriverEntity c = h.child("list");
                HostSide host = new HostSide();
                host.watch(c.Entity);
                Assert.Null(h.setup(c));
                // A slot's name: the one set for it, else its relay's, else "Relay" and its index.
                Assert.Equal(new[] { "Lamp", "Relay r1", "Relay 2" }, new[] { 0, 1, 2 }.Select(i => value(c, $"Relay {i} Name").AsString()));
                // Writing "Relay 1" asks that slot's relay. The tile counts relays that are on out
                // of slots with a relay: "1 of 2 on".
                Assert.True(c.Entity.SetPropertyValue("Relay 1", new DriverEntityValue(true)));
                Assert.Equal(new[] { true }, r1.asked);
                Assert.Equal("1 of 2 on", value(c, "Tile Text").AsString());
                Assert.Equal(new[] { "Relay 1 On" }, host.events);
                // The new name only shows after refreshNames. It also renames the slot's
                // registered event, to "Fan On".
                list.setDeviceName(1, "Fan");
                list.refreshNames();
                Assert.Equal(("Fan", "Fan On"), (value(c, "Relay 1 Name").AsString(), c.Entity.RegisteredEvents["Relay 1 On"]));
            }
        }
    }

    /// <summary>Native power depends on the home's version (process-wide), so this runs in the shared collection.</summary>
    [Collection(Ports.Name)]
    public class RelayListPowerTests
    {
        [Fact]
        public void Switching_native_power_rebuilds_the_relay_list_as_a_power_controller_with_its_slots()
        {
            using (HubHost h = new HubHost(false, false, TestPlatform.NativePower))
            {
                h.configure();
                SOLNOTECBaseDevice hub = new SOLNOTECBaseDevice { ID = "list", Name = "Relays", isAvailable = true };
                RelayFamilyTests.Relay r0 = new RelayFamilyTests.Relay("r0");
                // Counts calls to onApplied. By the time the rebuilt list is set up, the count is
                // 2.
                int applied = 0;
                CPLLCSDKPairedListRelays list = null;
                h.platform.pair(hub, p => list = new CPLLCSDKPairedListRelays(p, hub) { onApplied = (x) => applied++ });
                list.setRelay(0, r0);
                list.setDeviceName(0, "Lamp");
                ConfigurableDriverEntity c = h.child("list");
                h.setup(c);
                // The relay is switched on before the swap, so the check later shows the rebuilt
                // list still reads it as on.
                Assert.True(c.Entity.SetPropertyValue("Relay 0", new DriverEntityValue(true)));
                Assert.Equal(DeviceUxCategory.Other, RelayFamilyTests.category(h, "list"));
                Assert.Null(h.set(TestPlatform.NativePower, "true"));
                // The rebuild happens in the background, so the test waits up to 8000 for a
                // different list entity under the same id.
                Assert.True(HostSide.until(() => h.child("list", 0)?.Entity is CPLLCSDKPairedListRelays e && e != c.Entity, 8000));
                ConfigurableDriverEntity next = h.child("list");
                Assert.Equal(DeviceUxCategory.PowerController, RelayFamilyTests.category(h, "list"));
                Assert.Null(h.setup(next));
                // The rebuilt list keeps slot 0's relay and its "Lamp" name, and it shows the
                // relay's current state.
                Assert.Equal((2, "Lamp", true), (applied, RelayFamilyTests.value(next, "Relay 0 Name").AsString(), RelayFamilyTests.value(next, "Relay 0").AsBool()));
                // Commands on the rebuilt list reach the same relay object, which adds false to
                // its log.
                Assert.True(next.Entity.SetPropertyValue("Relay 0", new DriverEntityValue(false)));
                Assert.Equal(new[] { true, false }, r0.asked);
            }
        }
    }
}
