/*
 * Defines a zone variant of the paired presence extension that only fixes the labels handed to its
 * base.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// A presence extension for a zone, paired with a relay device.
	/// </summary>
	public class CPLLCSDKPairedZone : CPLLCSDKPairedPresence
    {
        /// <summary>
        /// Passes the owner, relay and test flag through unchanged, along with fixed room and zone
        /// presence labels.
        /// </summary>
        public CPLLCSDKPairedZone(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device, testing, "Room Presence", "Zone Presence", "Zone Presence", "Zone Presence Set-up", "Zone Presence Set-up", "Room Presence", "Room Presence")
        { }
    }
}
