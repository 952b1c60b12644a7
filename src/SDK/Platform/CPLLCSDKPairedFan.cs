/*
 * A fan switched by a relay as a paired child: with the platform's native fans it has no page,
 * only "Is On" and the host commands On, Off and Toggle; otherwise an on/off page as well. A swap
 * of the native setting rebuilds it for the new mode through its (platform, device, testing)
 * constructor.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension {
		SOLNOTECRelayDevice _fan;
		CPLLCSDKDeviceRelay _page;

		public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID) {
			Device = device;
			_fan = device;
			Base = this;
			Entity = this;
			disposeWrapper = () => _page?.Dispose();
			_module = "PairedFan";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Other;
			Settings.uiTitle = "Fan";
			Settings.isDevice = true;
			if (owner.useNativeFans) {
				nativeSettings("fan");
				removePropertiesUI();
			}
			else {
				Settings.iconClose = "On";
				Settings.uiCloseFeedback = "On";
				Settings.iconOpen = "Off";
				Settings.uiOpenFeedback = "Off";
				pageSettings();
			}
			Settings.hasActions = true;
			Settings.promptPolling = device.hasPolling;
			_page = new CPLLCSDKDeviceRelay(this, device);
			_page.establishAttributes(ApplyConfigurationItems);
			_page.establishProperties();
		}

		public override string ToString() => "CPLLCSDKPairedFan-" + _fan.Name;

		public override void Link() {
			_name = _fan.Name;
			_page.onConsole = toConsole;
			_page.onException = onException;
			_page.Link();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) =>
			applyPaired(_fan, action, stepId, values, () => applyPage(_page, _fan, true));

		public override void Update() {
			_page.update();
		}

		public override void onInitialize() {
			_page.updateUIInitialize();
		}

		public override void onUpdate() {
			_page.updateUI();
		}
	}
}
