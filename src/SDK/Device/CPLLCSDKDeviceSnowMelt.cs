/*
 * The page of a snow-melt system: an on/off switch, its state and slab temperature (in the user's
 * scale) as lines and on the tile.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSnowMelt : CPLLCSDKDevicePage
    {
        private readonly SOLNOTECSnowMeltDevice device;

        public CPLLCSDKDeviceSnowMelt(ICPLLCOwner owner, SOLNOTECSnowMeltDevice device) : base(owner, device, "SnowMelt", true, device.setOn)
        {
            this.device = device;
        }

        protected override string stateText(bool on) { return on ? "Melting" : "Off"; }

        protected override void refresh()
        {
            string slab = $"Slab at {temperature(device.slabTemperature, device.isCelsius)}";
            showOnOff(slab, new[] { slab });
        }
    }
}
