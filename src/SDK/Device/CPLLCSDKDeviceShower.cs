/*
 * The page of a digital shower: an on/off toggle, a temperature slider in the user's scale whose
 * value goes back to the device converted, snapped to its step and kept in its range, the water
 * temperature and setpoint as lines, and "Running" or "Off" on the tile.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceShower : CPLLCSDKDeviceLinesPage
    {
        private readonly SOLNOTECShowerDevice device;
        private CPLLCSDKExtensionUIToggleSlider<long> slider;

        public CPLLCSDKDeviceShower(ICPLLCOwner owner, SOLNOTECShowerDevice device) : base(owner, device, "Shower")
        {
            this.device = device;
        }

        protected override Action<bool> switchOn => device.setOn;
        protected override string stateText(bool on) => on ? "Running" : "Off";

        private bool celsius => settings.isCelsius(device.isCelsius);

        protected override void addProperties()
        {
            slider = new CPLLCSDKExtensionUIToggleSlider<long>(owner, "Shower Temperature", 40);
            slider.onException += (area, ex) => onException?.Invoke(area, ex);
            slider.onValueChanged += (shown) => command(() => setTemperature(shown));
        }

        protected override string controlsUI(int indent) => CPLLCSDKUIX.uiControlGroupBegin(indent) +
            CPLLCSDKUIX.uiBeginOfLine("Slider", indent + 3) + CPLLCSDKUIX.uiId("Shower40") + CPLLCSDKUIX.uiSliderValue("Shower Temperature") +
            CPLLCSDKUIX.uiEndofLine(true) + CPLLCSDKUIX.uiControlGroupEnd(indent);

        protected override void showControls() =>
            slider?.setValue((long)Math.Round(CPLLCSDKExtensionBase.convertTemperature(device.setpoint.value, device.isCelsius, celsius)));

        private void setTemperature(long shown)
        {
            SOLNOTECRange range = device.setpoint;
            double step = (range.step > 0) ? range.step : (device.isCelsius ? 0.5 : 1);
            double temp = Math.Round(CPLLCSDKExtensionBase.convertTemperature(shown, celsius, device.isCelsius) / step, MidpointRounding.AwayFromZero) * step;
            if (range.max > range.min)
                temp = Math.Min(Math.Max(temp, range.min), range.max);
            onConsole?.Invoke($"Shower.setTemperature() for {device.Name} - {shown} gives {temp}");
            device.setTemperature(temp);
        }

        protected override List<string> composeLines() => new List<string>
        {
            stateText(device.isOn),
            $"Water at {temperature(device.temperature, device.isCelsius)}",
            $"Set to {temperature(device.setpoint.value, device.isCelsius)}"
        };

        protected override string tileText() =>
            device.isOn ? $"Running, {temperature(device.temperature, device.isCelsius)}" : stateText(false);

        public override void Dispose()
        {
            base.Dispose();
            slider?.Dispose();
        }
    }
}
