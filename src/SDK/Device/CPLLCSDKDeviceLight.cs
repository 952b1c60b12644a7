/*
 * The native light model: establishAttributes gives the owner its setup and configuration
 * controller, then declares the light's properties and host commands; Link, handleInitialization
 * and Update publish the light's state. Commands go to the light's own methods and are refused
 * while unlicensed.
 *
 * Properties: "Is On", "Level" (0..100, dimmable), "Color" ("#RRGGBB", colour lights),
 * "Color Temperature" (kelvin, CCT lights), "Is Online", "IsLicensed" (seeded here, then set by
 * the paired light on licence changes).
 * Commands: "On", "Off", "Set Level" (argument "level" 0..100), "Set Color" (argument "color"),
 * "Set Color Temperature" (argument "kelvin").
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceLight : CPLLCSDKDeviceBase
    {
        public CPLLCSDKDeviceLight(ICPLLCOwner owner, SOLNOTECLightDevice device) : base(owner, device, "Light")
        {
            this.device = device;
        }

        private readonly SOLNOTECLightDevice device;
        private SOLNOTECProperty<bool> isOn;
        private SOLNOTECProperty<long> level, kelvin;
        private SOLNOTECProperty<string> color;

        protected override void established()
        {
            onConsole?.Invoke($"{name}.established() for {device.Name} - dimmable {device.isDimmable}, color {device.isColor}, CCT {device.isCCT}");
            property<bool>("Is Online");
            property<bool>("IsLicensed").Value = owner.isLicensed;
            isOn = property<bool>("Is On");
            action("On", "On", (a) => device.setOn(true));
            action("Off", "Off", (a) => device.setOn(false));
            if (device.isDimmable)
            {
                level = property<long>("Level");
                action("Set Level", "Set Level", (a) => device.setLevel(fraction(a, "level")));
            }
            if (device.isColor)
            {
                color = property<string>("Color");
                action("Set Color", "Set Color", (a) => device.setColor(argument(a, "color").AsString()));
            }
            if (device.isCCT)
            {
                kelvin = property<long>("Color Temperature");
                action("Set Color Temperature", "Set Color Temperature", (a) => device.setColorTemperature(argument(a, "kelvin").AsLong()));
            }
        }

        public void Link() { publish(); }
        public void handleInitialization() { publish(); }
        public void Update() { publish(); }

        protected override void refresh()
        {
            isOn.Value = device.isOn;
            if (level != null) level.Value = percent(device.level);
            if (color != null) color.Value = device.color ?? string.Empty;
            if (kelvin != null) kelvin.Value = device.colorTemperature;
        }
    }
}
