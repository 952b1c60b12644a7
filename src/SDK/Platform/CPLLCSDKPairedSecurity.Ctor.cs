/*
 * The constructor half of CPLLCSDKPairedSecurity: a native model when useNative is set and a model
 * factory is given, else the page the page factory builds: this child declares its setup (screen,
 * PIN, polling), the page its properties. A swap rebuilds it with the platform's mode at that time
 * (remake).
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform {
	public partial class CPLLCSDKPairedSecurity {
		public CPLLCSDKPairedSecurity(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, Func<ICPLLCOwner, ICPLLCDeviceModel> native, Func<ICPLLCOwner, ICPLLCDevicePage> page, bool testing, bool useNative) : base(owner, device.ID) {
			base.Device = device;
			Device = device;
			Base = this;
			Entity = this;
			disposeWrapper = disposePaired;
			_module = "PairedSecurity";
			isTesting = testing;
			Settings.isTesting = testing;
			remake = (t) => new CPLLCSDKPairedSecurity(owner, device, native, page, t, owner.useNativeSecurity);
			if (useNative && (native != null)) {
				prepWithNative(native);
				return;
			}
			UxCategory = Definitions.DeviceUxCategory.Other;
			Settings.uiTitle = device.Name;
			Settings.isDevice = true;
			pageSettings();
			Settings.promptPolling = device.hasPolling;
			Page = page(this);
			beginExtension(true);
			standardPromptsExtension();
			endExtension(ApplyConfigurationItems);
			Page.establishProperties();
		}

		void disposePaired() {
			(Page as IDisposable)?.Dispose();
			(Model as IDisposable)?.Dispose();
		}
	}
}
