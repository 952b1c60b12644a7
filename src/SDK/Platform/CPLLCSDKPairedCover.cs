/*
 * A cover (blind or curtain) as a paired child: a shade child in the form the platform's native
 * shades setting asks for, so a swap of that setting rebuilds it for the new mode.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedCover : CPLLCSDKPairedShade {
		public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false)
			: base(owner, device, testing, owner.useNativeShades, device.hasPosition) { }
	}
}
