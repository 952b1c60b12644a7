/*
 * The constructor half of CPLLCSDKPairedSensor: a native sensor model for its kind when useNative
 * is set, else a readings page whose on/off words are the given texts or the kind's own. Display
 * lines and the caller's own items (addAttributes) join the setup either way. A swap rebuilds it
 * with the platform's mode at that time (remake).
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform {
	public partial class CPLLCSDKPairedSensor {
		public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing, bool useNative,
			SOLNOTECSensorKind kind, string textOn, string textOff, string type, string iconOn, string iconOff, IEnumerable<KeyValuePair<string, string>> display, System.Action<CPLLCSDKPairedSensor> addAttributes)
			: base(owner, device.ID) {
			base.Device = device;
			Device = device;
			Base = this;
			Entity = this;
			disposeWrapper = disposePaired;
			_module = "PairedSensor";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Sensor;
			_kind = kind;
			remake = (t) => new CPLLCSDKPairedSensor(owner, device, t, owner.useNativeSensors, kind, textOn, textOff, type, iconOn, iconOff, display, addAttributes);
			establishDisplay(display);
			if (useNative) {
				prepNative();
			}
			else {
				string on, off;
				defaultFromKind(kind, out on, out off);
				Settings.textOpen = textOn ?? on;
				Settings.textClose = textOff ?? off;
				Settings.coverType = type ?? "sensors";
				Settings.iconOpen = iconOn ?? string.Empty;
				Settings.iconClose = iconOff ?? string.Empty;
				Settings.uiTitle = device.Name;
				Settings.isDevice = true;
				pageSettings();
				Settings.hasActions = false;
				Page = new CPLLCSDKDeviceSensorReadings(this, device);
				Page.establishAttributes(ApplyConfigurationItems);
				Page.establishProperties();
			}
			addDisplayLines();
			addAttributes?.Invoke(this);
		}

		void disposePaired() {
			Page?.Dispose();
		}
	}
}
