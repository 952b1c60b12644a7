/*
 * The readings page of a sensor: its state in the words of the settings' open and close texts
 * ("On"/"Off" without them) as the first line and on the tile, then each reading as "name: value".
 */
using System.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSensorReadings : CPLLCSDKDevicePage
    {
        private readonly SOLNOTECSensorDevice device;

        public CPLLCSDKDeviceSensorReadings(ICPLLCOwner owner, SOLNOTECSensorDevice device) : base(owner, device, "Sensor", true)
        {
            this.device = device;
        }

        protected override string stateText(bool on)
        {
            string text = on ? settings.textOpen : settings.textClose;
            return string.IsNullOrEmpty(text) ? base.stateText(on) : text;
        }

        protected override void refresh()
        {
            showOnOff(null, device.readings.Select(r => $"{r.Key}: {r.Value}"));
        }
    }
}
