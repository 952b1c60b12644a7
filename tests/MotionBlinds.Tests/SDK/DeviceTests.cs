/*
 * Device pages used by extension drivers: a weather station, an HVAC device shown in the user's
 * unit and an interlock list, each driven by an extension driver written as a hub's driver would,
 * on the host stand-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Base;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// Base for the page drivers below. It ties the driver to itself and to one device, and it runs
    /// a per-driver hook each time configuration is applied.
    /// </summary>
    public abstract class PageDriver : CPLLCSDKExtensionBase
    {
        protected PageDriver(string dir, string id, SOLNOTECBaseDevice device)
            : base(new DriverControllerCreationArgs(dir), new DriverImplementationResources(new ConsoleComponentLogger(), new DriverInitLogger()), id)
        {
            // Base and Entity both point at this driver, so the extension base and the entity
            // model act on the same object. Device is the device whose page is shown.
            Base = this;
            Entity = this;
            Device = device;
            // The page title is the device's name, so a device named "Station" gets the title
            // "Station".
            Settings.uiTitle = device.Name;
        }

        /// <summary>
        /// Runs after the base has taken in the applied values and before onEnd, so a subclass can
        /// read the new settings here.
        /// </summary>
        protected abstract void applied();

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // The base runs first so that Integrator already holds the new values when applied
            // reads them. onEnd then runs after the page has been refreshed.
            base.ApplyConfigurationItems(action, stepId, values);
            applied();
            onEnd();
            return handleApplyConfigurationItemsReturn();
        }

        /// <summary>
        /// Reads a list property as strings. It expects PropertyValues to hold this id with a list
        /// value, as the "Forecast" property does in these tests.
        /// </summary>
        public List<string> lines(string id) => ((IList<DriverEntityValue>)PropertyValues[id].Value).Select(v => v.AsString()).ToList();
    }

    public class WeatherDriver : PageDriver
    {
        /// <summary>
        /// The weather page. Tests call its update directly to push a new device reading through
        /// it.
        /// </summary>
        public readonly CPLLCSDKDeviceWeather page;

        public WeatherDriver(string dir, string id, SOLNOTECWeatherDevice station) : base(dir, id, station)
        {
            // Attributes are established with this driver's ApplyConfigurationItems as the
            // callback, then properties, then Link, all in the constructor. Actions, events and
            // initialization wait for applied.
            page = new CPLLCSDKDeviceWeather(this, station);
            page.establishAttributes(ApplyConfigurationItems);
            page.establishProperties();
            page.Link();
        }

        protected override void applied()
        {
            // Called on every apply. Attributes are read back first, so the actions, events and
            // initialization that follow use the values just applied.
            page.RetrieveAttributes();
            page.establishActions();
            page.establishEvents();
            page.handleInitialization();
        }

        /// <summary>
        /// Draws the page once the host initializes the driver.
        /// </summary>
        public override void onInitialize() => page.updateUI();
    }

    public class Thermostat : CPLLCHVACDevice
    {
        /// <summary>
        /// Records every command as "name:value" in call order, so a test can compare the exact
        /// sequence. Doubles appear as formatted, e.g. 24.0 as "24".
        /// </summary>
        public readonly List<string> sent = new List<string>();
        public override void sendModeCommand(string mode) => sent.Add("mode:" + mode);
        public override void sendFanCommand(string command) => sent.Add("fan:" + command);
        public override void sendSwingCommand(string command) => sent.Add("swing:" + command);
        public override void sendSmartCommand(string command) => sent.Add("smart:" + command);
        public override void setHeatTemp(double temp) => sent.Add("heat:" + temp);
        public override void setCoolTemp(double temp) => sent.Add("cool:" + temp);
        public override void setAutoTemp(double temp) => sent.Add("auto:" + temp);
        public override void setSlabTemp(double temp) => sent.Add("slab:" + temp);
        public override void setSlabOn(bool on) => sent.Add("slabOn:" + on);
        public override void setFanSpeed(int speed) => sent.Add("speed:" + speed);
        public override void sync() => sent.Add("sync");
    }

    /// <summary>
    /// Shows the thermostat in the unit the user chose and takes setpoints in it.
    /// </summary>
    public class HVACDriver : PageDriver
    {
        /// <summary>
        /// The thermostat in its own unit; shown wraps it in the user's unit.
        /// </summary>
        readonly Thermostat thermostat;
        /// <summary>
        /// Set only in onInitialize. Both property callbacks go through it, so a property set
        /// before initialization would find it null.
        /// </summary>
        public CPLLCSDKHVACScaled shown;

        public HVACDriver(string dir, string id, Thermostat thermostat) : base(dir, id, thermostat)
        {
            this.thermostat = thermostat;
            // Only the temperature scale item is added between beginExtension and endExtension.
            beginExtension();
            Integrator.addTempScale();
            endExtension(ApplyConfigurationItems);
            beginProperties();
            // Setpoints from the host arrive in the shown unit and pass through shown before
            // reaching the thermostat. For example, 75 in Fahrenheit reaches setHeatTemp as 24 on
            // a Celsius device.
            Properties["Heat Setpoint"] = new SOLNOTECProperty<double>(this, "Heat Setpoint", v => shown.setHeatTemp(v));
            Properties["Mode"] = new SOLNOTECProperty<string>(this, "Mode", v => shown.sendModeCommand(v));
        }

        /// <summary>
        /// Copies the chosen scale into Settings, where onInitialize reads it through isCelsius.
        /// </summary>
        protected override void applied() => Settings.tempScale = Integrator.getString(CPLLCSDKDevice.ioTempScale);

        public override void onInitialize()
        {
            // isCelsius is given the device's own unit, so the "Device" choice falls back to it,
            // as the Device row of the snap test shows. The shown heat setpoint is then published,
            // e.g. 21.3 C as 70 F.
            shown = new CPLLCSDKHVACScaled(this, thermostat, Settings.isCelsius(thermostat.isCentigrade));
            ((SOLNOTECProperty<double>)Properties["Heat Setpoint"]).Value = shown.heat.value;
            isInitialized = true;
        }
    }

    public class Modes : SOLNOTECListButtonsDevice
    {
        /// <summary>
        /// Each press is recorded by its button text, in order.
        /// </summary>
        public readonly List<string> pressed = new List<string>();
        public override void press(string button) => pressed.Add(button);
    }

    public class ModesDriver : PageDriver
    {
        public readonly CPLLCSDKDeviceListInterlock list;

        public ModesDriver(string dir, string id, Modes modes) : base(dir, id, modes)
        {
            // Set before beginExtension. The list's property ids read by the tests carry this
            // "modes." prefix, as in "modes.Mode2".
            Settings.coverType = "modes";
            beginExtension();
            endExtension(ApplyConfigurationItems);
            // Five slots hold four buttons, so slot 5 is empty: pressing it sends nothing and
            // changes no Active flag.
            list = new CPLLCSDKDeviceListInterlock(this, modes, "Mode", 5);
            list.establishProperties();
            list.establishActions();
            list.Link();
        }

        /// <summary>
        /// Refreshes the list after each apply.
        /// </summary>
        protected override void applied() => list.update();
    }

    public class DeviceTests
    {
        /// <summary>
        /// A Fahrenheit station (isCelsius is not set) with every feature on and one leak sensor. A
        /// temperature of 68 F is 20 C. Wind figures convert as meters per second: 4 × 3.6 = 14.4
        /// km/h, 4 × 2.23694 = 8.94776 mph.
        /// </summary>
        static SOLNOTECWeatherDevice station() => new SOLNOTECWeatherDevice
        {
            ID = "ws", Name = "Station", conditions = "Cloudy",
            hasTemperature = true, temperature = 68, hasHumidity = true, humidity = 40,
            hasWind = true, windSpeed = 4, windGust = 4, windDirection = 90,
            hasRain = true, hasUV = true, uv = 2, hasLightning = true, hasAlerts = true,
            hasSensors = true, sensors = { new SOLNOTECWeatherSensor { id = "basement", name = "Basement", kind = SOLNOTECWeatherSensorKind.leak } }
        };

        static void alert(SOLNOTECWeatherDevice ws, string id, string name, string severity)
        {
            // Alerts added before the driver is built are already active at start. Later ones take
            // effect on the page's next update.
            ws.alerts.Add(new SOLNOTECWeatherAlert { id = id, eventName = name, severity = severity });
        }

        /// <summary>
        /// Startup alerts raise ActiveAlertsChanged and their per-name event but no AlertIssued.
        /// The later update crosses 25 C (86 F = 30 C) and 40 km/h (12 × 3.6 = 43.2), and it issues
        /// a new alert whose name maps to Alert_SevereThunderstormWatch.
        /// </summary>
        [Fact]
        public void WeatherShowsReadingsInTheUsersUnitsAndFiresEvents()
        {
            using HostSide host = new HostSide();
            SOLNOTECWeatherDevice ws = station();
            alert(ws, "old", "Flood Watch", "Severe");
            WeatherDriver d = host.watch(new WeatherDriver(host.dir, "weather", ws));
            // apply returns null when no item has an error. The limits are metric because the
            // scale is Celsius.
            Assert.Null(HostSide.apply(d.ConfigurationController, "Settings", "Temperature Scale", "Celsius", "tempHigh", "25", "windLimit", 40));
            // The tile shows wind speed, not gust, so raising windGust later still leaves
            // 14.4km/hr.
            Assert.Equal("Cloudy, 20C, 40%, 14.4km/hr E", d.PropertyValues["Tile Text"].AsString());
            Assert.Contains("Cloudy - 20C  40% humidity", d.lines("Forecast"));
            Assert.Contains("Basement Dry", d.lines("Forecast"));
            Assert.Equal(new[] { "ActiveAlertsChanged", "Alert_FloodWatch" }, host.events);

            ws.temperature = 86;
            ws.windGust = 12;
            alert(ws, "new", "Thunderstorm Watch", "Severe");
            d.page.update();
            // Skip(2) drops the startup events. The new alert raises AlertIssued, and no second
            // ActiveAlertsChanged is expected.
            Assert.Equal(new[] { "TempAboveHigh", "WindAbove", "AlertIssued", "Alert_SevereThunderstormWatch" }, host.events.Skip(2));
            Assert.Equal("Cloudy, 30C, 40%, 14.4km/hr E", d.PropertyValues["Tile Text"].AsString());
            d.Dispose();
        }

        /// <summary>
        /// The barometer is 900 mb at the station, 1000 m up: reduced to sea level at the station's
        /// temperature, then shown in millibars, or in inches of mercury in Fahrenheit.
        /// </summary>
        [Theory]
        [InlineData("Celsius", false, "Cloudy, 20C, 40%, 14.4km/hr E", "Rain today 12.7mm", "1010.0")]
        [InlineData("Fahrenheit", false, "Cloudy, 68F, 40%, 8.94776mph E", "Rain today 0.50in", "29.82")]
        [InlineData("Device", true, "Cloudy, 68C, 40%, 14.4km/hr E", "Rain today 12.7mm", "993.9")]
        public void WeatherUnitsFollowTheScaleSetting(string scale, bool deviceCelsius, string tile, string rain, string barometer)
        {
            using HostSide host = new HostSide();
            SOLNOTECWeatherDevice ws = station();
            ws.isCelsius = deviceCelsius;
            // 12.7 mm is 0.50 in, which the Fahrenheit row shows. Rain is read as millimeters
            // whichever way isCelsius is set.
            ws.rainToday = 12.7;
            ws.hasPressure = ws.isStationPressure = ws.hasElevation = true;
            // 900 mb at 1000 m reduces to 1010.0 mb at 20 C. When the device is Celsius, the same
            // 68 is read as 68 C, and the warmer air gives a smaller correction: 993.9. For
            // Fahrenheit, 1010.0 × 0.02953 ≈ 29.82 inHg.
            ws.pressure = 900;
            ws.pressureUnits = "mb";
            ws.elevation = 1000;
            WeatherDriver d = host.watch(new WeatherDriver(host.dir, "units", ws));
            HostSide.apply(d.ConfigurationController, "Settings", "Temperature Scale", scale);
            Assert.Equal(tile, d.PropertyValues["Tile Text"].AsString());
            Assert.Contains(rain, d.lines("Forecast"));
            Assert.Contains("Barometer at the elevation set { in settings } at " + barometer, d.lines("Forecast"));
            // An unavailable device blanks the page: the tile reads "No data" and the forecast is
            // empty.
            ws.isAvailable = false;
            d.page.update();
            Assert.Equal("No data", d.PropertyValues["Tile Text"].AsString());
            Assert.Empty(d.lines("Forecast"));
            d.Dispose();
        }

        /// <summary>
        /// Readings in the user's (metric) units cross the limit and come back.
        /// </summary>
        [Theory]
        [InlineData("rain", null, null, "RainStarted", "RainStopped")]
        [InlineData("wind", "windLimit", 40, "WindAbove", "WindBelow")]
        [InlineData("wind latch", "windLimit", 40, "WindAbove", null)]
        [InlineData("tempHigh", "tempHigh", "25", "TempAboveHigh", "TempBelowHigh")]
        [InlineData("tempLow", "tempLow", "5", "TempBelowLow", "TempAboveLow")]
        [InlineData("humidHigh", "humidityHigh", "80", "HumidAboveHigh", "HumidBelowHigh")]
        [InlineData("humidLow", "humidityLow", "20", "HumidBelowLow", "HumidAboveLow")]
        [InlineData("uv", "uvHigh", "6", "UVAboveHigh", "UVBelowHigh")]
        [InlineData("rainHour", "rainHourHigh", "10", "RainHourAbove", "RainHourBelow")]
        [InlineData("leak", null, null, "Sensor_basement", "Sensor_basementDry")]
        [InlineData("lightning", "lightningDistance", 10, "Lightning", null)]
        public void WeatherEventsFireWhenLimitsAreCrossed(string what, string limit, object value, string crossed, string back)
        {
            using HostSide host = new HostSide();
            SOLNOTECWeatherDevice ws = station();
            WeatherDriver d = host.watch(new WeatherDriver(host.dir, "limits", ws));
            // Rows without a limit item apply only the scale; rain and leak need no limit.
            HostSide.apply(d.ConfigurationController, "Settings", limit == null ? new object[] { "Temperature Scale", "Celsius" } : new object[] { "Temperature Scale", "Celsius", limit, value });
            // No events fire before any change, since the station starts under every limit.
            Assert.Empty(host.events);
            // Each case goes over, then back. Updating twice at each step checks that a reading
            // held over two updates fires only once.
            foreach (bool over in new[] { true, false })
            {
                switch (what)
                {
                    case "rain": ws.isRaining = over; break;
                    case "wind": ws.windGust = over ? 12 : 8; break;        // 43.2 km/h, then 28.8: below 80% of the limit
                    case "wind latch": ws.windGust = over ? 12 : 9.5; break;  // 34.2 km/h stays latched
                    case "tempHigh": ws.temperature = over ? 86 : 68; break;  // 30C, 20C
                    case "tempLow": ws.temperature = over ? 32 : 50; break;   // 0C, 10C
                    case "humidHigh": ws.humidity = over ? 90 : 50; break;
                    case "humidLow": ws.humidity = over ? 10 : 50; break;
                    case "uv": ws.uv = over ? 9 : 2; break;
                    case "rainHour": ws.rainRate = over ? 12 : 0; break;
                    case "leak": ws.sensors[0].isWet = over; break;
                    // The strike time moves on each pass, so each pass is a new strike. Only the 8
                    // strike is within the limit of 10, and no event marks the end of lightning.
                    case "lightning": ws.lightningTime = DateTime.Now.AddMinutes(over ? 1 : 2); ws.lightningDistance = over ? 8 : 30; break;
                }
                d.page.update();
                d.page.update();
            }
            // Null back events are dropped, so the latched-wind and lightning rows expect one
            // event each.
            Assert.Equal(new[] { crossed, back }.Where(e => e != null), host.events);
            d.Dispose();
        }

        /// <summary>
        /// Alerts at or above the chosen severity are issued and active; every alert, under its own
        /// name or an alias, drives its per-name event, and so do the names the user adds.
        /// </summary>
        [Theory]
        [InlineData("Tornado Warning", "Extreme", "Minor", "AlertIssued,ActiveAlertsChanged,Alert_TornadoWarning")]
        [InlineData("thunderstorm watch", "Severe", "Severe", "AlertIssued,ActiveAlertsChanged,Alert_SevereThunderstormWatch")]
        [InlineData("Freeze Watch", "Minor", "Moderate", "Alert_WinterStormWatch")]
        [InlineData(" Tornado Warning ", null, "Minor", "AlertIssued,ActiveAlertsChanged,Alert_TornadoWarning")]
        [InlineData("Frost Advisory", "Moderate", "Minor", "AlertIssued,ActiveAlertsChanged,Alert_FrostAdvisory")]
        [InlineData("Dust Advisory", "Severe", "Minor", "AlertIssued,ActiveAlertsChanged")]
        public void WeatherAlertsFireByNameAliasAndSeverity(string name, string severity, string minimum, string events)
        {
            using HostSide host = new HostSide();
            SOLNOTECWeatherDevice ws = station();
            WeatherDriver d = host.watch(new WeatherDriver(host.dir, "alerts", ws));
            // alertSeverity is the lowest severity issued. alertEvents adds the user's names,
            // separated by a comma.
            HostSide.apply(d.ConfigurationController, "Settings", "alertSeverity", minimum, "alertEvents", "Frost Advisory, Freeze Watch");
            // "Freeze Watch" gets no event of its own. The third row shows it drives
            // Alert_WinterStormWatch, and a Minor alert under a Moderate minimum raises no
            // AlertIssued or ActiveAlertsChanged.
            Assert.DoesNotContain("Alert_FreezeWatch", d.RegisteredEvents.Keys);
            alert(ws, "a1", name, severity);
            d.page.update();
            d.page.update();
            Assert.Equal(events.Split(','), host.events);
            // Clearing is expected to raise ActiveAlerts in place of ActiveAlertsChanged, plus
            // each per-name event with "_ended", and never AlertIssued. For example, the Tornado
            // rows expect ActiveAlerts, then Alert_TornadoWarning_ended.
            ws.alerts.Clear();
            d.page.update();
            Assert.Equal(events.Split(',').Where(e => e != "AlertIssued").Select(e => e == "ActiveAlertsChanged" ? "ActiveAlerts" : e + "_ended"), host.events.Skip(events.Split(',').Length));
            d.Dispose();
        }

        /// <summary>
        /// 21.3 C shows as 70 F (70.34 snapped to 1). The minimum 16.2 C = 61.16 F shows as 62,
        /// rounded up to stay inside the range, and the maximum 30 C shows as 86 F. The current
        /// 21.26 C = 70.268 F keeps one decimal, 70.3, and auto 33 C = 91.4 F shows as 91.
        /// </summary>
        [Fact]
        public void HVACShowsTheUsersUnitAndSendsSetpointsBackInTheDevicesSteps()
        {
            using HostSide host = new HostSide();
            Thermostat t = new Thermostat { ID = "hvac", Name = "Hall", isCentigrade = true, currentTemp = 21.26,
                heat = new SOLNOTECRange { min = 16.2, max = 30, step = 0.5, value = 21.3 }, auto = new SOLNOTECRange { min = 10, max = 35, value = 33 } };
            HVACDriver d = host.watch(new HVACDriver(host.dir, "hvac", t));
            HostSide.apply(d.ConfigurationController, "Settings", "Temperature Scale", "Fahrenheit");
            Assert.Equal(70, d.PropertyValues["Heat Setpoint"].AsDouble());
            Assert.Equal(new[] { 62.0, 86.0, 1.0 }, new[] { d.shown.heat.min, d.shown.heat.max, d.shown.heat.step });
            Assert.Equal(70.3, d.shown.currentTemp);
            Assert.Equal(91, d.shown.auto.value);
            // 75 F = 23.89 C, which snaps to the device step of 0.5, giving 24. The mode string
            // passes through unchanged.
            Assert.True(d.SetPropertyValue("Heat Setpoint", new DriverEntityValue(75.0)));
            Assert.True(d.SetPropertyValue("Mode", new DriverEntityValue("cool")));
            Assert.Equal(new[] { "heat:24", "mode:cool" }, t.sent);
            d.Dispose();
        }

        /// <summary>
        /// Shown setpoints snap to 0.5 in Celsius and 1 in Fahrenheit; a setpoint from the host
        /// snaps to the device's step (0.5 Celsius, 1 Fahrenheit without one) and stays in its range.
        /// </summary>
        [Theory]
        [InlineData(true, "Fahrenheit", 0.5, 21.3, 70, 95, 30)]
        [InlineData(true, "Fahrenheit", 0.5, 21.3, 70, 50, 16.5)]
        [InlineData(true, "Fahrenheit", 0, 21.3, 70, 71, 21.5)]
        [InlineData(false, "Celsius", 1, 71, 21.5, 22.3, 72)]
        [InlineData(false, "Celsius", 0, 71, 21.5, 22.5, 73)]
        [InlineData(true, "Device", 1, 21.3, 21.5, 21.5, 22)]
        public void HVACSetpointsSnapAndClamp(bool deviceCelsius, string scale, double step, double value, double shown, double set, double sent)
        {
            using HostSide host = new HostSide();
            // Celsius devices get the range 16.5 to 30 and Fahrenheit ones 60 to 86. Clamping: 95
            // F = 35 C becomes 30, and 50 F = 10 C becomes 16.5. Step 0: 71 F = 21.67 C becomes
            // 21.5. On a Fahrenheit device, 71 F shows as 21.5 C, and 22.3 C = 72.14 F goes back
            // as 72, or with step 0, 22.5 C = 72.5 F as 73. With "Device", 21.5 snaps to the step
            // of 1 as 22.
            Thermostat t = new Thermostat { ID = "hvac", Name = "Hall", isCentigrade = deviceCelsius,
                heat = deviceCelsius ? new SOLNOTECRange { min = 16.5, max = 30, step = step, value = value } : new SOLNOTECRange { min = 60, max = 86, step = step, value = value } };
            HVACDriver d = host.watch(new HVACDriver(host.dir, "snap", t));
            HostSide.apply(d.ConfigurationController, "Settings", "Temperature Scale", scale);
            Assert.Equal(shown, d.PropertyValues["Heat Setpoint"].AsDouble());
            d.SetPropertyValue("Heat Setpoint", new DriverEntityValue(set));
            Assert.Equal(new[] { "heat:" + sent }, t.sent);
            d.Dispose();
        }

        [Fact]
        public void ChoosingAnInterlockItemMakesItTheOnlyActiveOne()
        {
            using HostSide host = new HostSide();
            // Four buttons fill slots 1 to 4, so "modes.Mode2" reads Heat and slot 5 stays empty.
            Modes modes = new Modes { ID = "modes", Name = "Climate", buttons = { "Cool", "Heat", "Fan", "Off" } };
            ModesDriver d = host.watch(new ModesDriver(host.dir, "interlock", modes));
            Assert.Equal("Heat", d.PropertyValues["modes.Mode2"].AsString());
            Assert.True(d.DoCommand("modes.Mode2.Press", null));
            Assert.True(d.DoCommand("modes.Mode4.Press", null));
            Assert.Equal(new[] { "Heat", "Off" }, modes.pressed);
            // Only the last press is active; pressing Off cleared Heat.
            Assert.Equal(new[] { false, false, false, true, false }, Enumerable.Range(1, 5).Select(n => d.PropertyValues[$"modes.Mode{n}.Active"].AsBool()));
            Assert.Equal("Off", d.list.Current);
            Assert.Equal("Off", d.PropertyValues["modes.Current"].AsString());
            // A press from the host counts as hearing from home.
            Assert.True(d.heardFromHome);
            d.Dispose();
        }

        /// <summary>
        /// The device's own mode (ignoring case) becomes the only active item without a press; an
        /// unknown one leaves none active, and an empty slot does nothing.
        /// </summary>
        [Theory]
        [InlineData("fan", 3)]
        [InlineData("Heat", 2)]
        [InlineData("Dry", 0)]
        public void InterlockFollowsTheDevicesModeAndIgnoresEmptySlots(string mode, int active)
        {
            using HostSide host = new HostSide();
            Modes modes = new Modes { ID = "modes", Name = "Climate", buttons = { "Cool", "Heat", "Fan", "Off" } };
            ModesDriver d = host.watch(new ModesDriver(host.dir, "mode", modes));
            // Cool is pressed first, so the device's mode must take the active flag away from it.
            d.DoCommand("modes.Mode1.Press", null);
            // Matching ignores case, so "fan" activates slot 3. "Dry" matches no button and leaves
            // all five inactive, yet Current keeps the mode text as given.
            d.list.setMode(mode);
            // Pressing the empty slot records no press and leaves the active flags as they were.
            d.DoCommand("modes.Mode5.Press", null);
            Assert.Equal(new[] { "Cool" }, modes.pressed);
            Assert.Equal(Enumerable.Range(1, 5).Select(n => n == active), Enumerable.Range(1, 5).Select(n => d.PropertyValues[$"modes.Mode{n}.Active"].AsBool()));
            Assert.Equal(mode, d.list.Current);
            d.Dispose();
        }
    }
}
