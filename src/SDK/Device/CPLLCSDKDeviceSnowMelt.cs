/*
 * The page of a snow-melt system: an on/off toggle, its state and slab temperature (in the user's
 * scale) as lines and on the tile.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSnowMelt : CPLLCSDKDeviceLinesPage
    {
        private readonly SOLNOTECSnowMeltDevice device;

        public CPLLCSDKDeviceSnowMelt(ICPLLCOwner owner, SOLNOTECSnowMeltDevice device) : base(owner, device, "SnowMelt")
        {
            this.device = device;
        }

        protected override Action<bool> switchOn => device.setOn;
        protected override string stateText(bool on) => on ? "Melting" : "Off";

        private string slab => $"Slab at {temperature(device.slabTemperature, device.isCelsius)}";

        protected override List<string> composeLines() => new List<string> { stateText(device.isOn), slab };

        protected override string tileText() => $"{stateText(device.isOn)}, {slab}";
    }
}
