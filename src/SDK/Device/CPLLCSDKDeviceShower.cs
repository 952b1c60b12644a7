/*
 * The page of a digital shower: an on/off switch, a temperature slider in the user's scale whose
 * value goes back to the device converted, snapped to its step and kept in its range, the water
 * temperature and setpoint as lines, and "Running" with the water temperature or "Off" on the tile.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceShower : CPLLCSDKDevicePage
    {
        private readonly SOLNOTECShowerDevice device;
        private readonly CPLLCSDKExtensionUIToggleSlider<long> slider;

        public CPLLCSDKDeviceShower(ICPLLCOwner owner, SOLNOTECShowerDevice device) : base(owner, device, "Shower", true, device.setOn)
        {
            this.device = device;
            slider = control(new CPLLCSDKExtensionUIToggleSlider<long>(owner, "Shower Temperature"));
        }

        private bool celsius => settings.isCelsius(device.isCelsius);

        protected override string stateText(bool on) { return on ? "Running" : "Off"; }

        protected override void linkControls()
        {
            linkValue(slider, "Shower Temperature", setTemperature);
        }

        protected override string controlsUI(int indent)
        {
            return CPLLCSDKUIX.uiControlGroupBegin(indent)
                + lineUI("Slider", "Temperature", CPLLCSDKUIX.uiSliderValue("Shower Temperature"), indent + 3)
                + CPLLCSDKUIX.uiControlGroupEnd(indent);
        }

        private void setTemperature(long shown)
        {
            SOLNOTECRange range = device.setpoint;
            double step = (range.step > 0) ? range.step : (device.isCelsius ? 0.5 : 1);
            double temp = Math.Round(CPLLCSDKExtensionBase.convertTemperature(shown, celsius, device.isCelsius) / step, MidpointRounding.AwayFromZero) * step;
            if (range.max > range.min)
                temp = Math.Min(Math.Max(temp, range.min), range.max);
            onConsole?.Invoke($"{name}.setTemperature() for {device.Name} - {shown} gives {temp}");
            device.setTemperature(temp);
        }

        protected override void refresh()
        {
            slider.setValue((long)Math.Round(CPLLCSDKExtensionBase.convertTemperature(device.setpoint.value, device.isCelsius, celsius)));
            string water = temperature(device.temperature, device.isCelsius);
            showOnOff(device.isOn ? water : null, new[] { $"Water at {water}", $"Set to {temperature(device.setpoint.value, device.isCelsius)}" });
        }
    }
}
