/*
 * Wraps a shower device as a page-only adapter with no native model. The constructor fills
 * Settings, including the owner's temperature scale, applies pageSettings and builds a shower page
 * whose attribute changes route back through applyPaired. Link wires the page's outputs, and
 * Update, onInitialize and onUpdate each forward to the matching page refresh.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedShower : CPLLCSDKPlatformExtension {
		SOLNOTECShowerDevice _device;

		SOLNOTECShowerDevice Device {
			get => _device;
			set => _device = value;
		}

		CPLLCSDKDeviceShower _page;

		CPLLCSDKDeviceShower Page {
			get => _page;
			set => _page = value;
		}

		public CPLLCSDKPairedShower(CPLLCSDKPlatform owner, SOLNOTECShowerDevice device, bool testing = false) : base(owner, device.ID) {
			base.Device = device;
			Device = device;
			Base = this; 
			Entity = this;
			disposeWrapper = disposePaired;
			_module = "PairedShower";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Other;
			// Takes the owner's temperature scale at construction.
			Settings.tempScale = owner.tempScale;
			Settings.ui = "pairedshower.app-device";
			Settings.coverType = "pairedshower.app-device";
			Settings.uiTitle = "pairedshower.app-device";
			Settings.isDevice = true;
			Settings.iconClose = "pairedshower";
			Settings.iconOpen = "pairedshower";
			// pageSettings runs after the fixed keys are set and before the page is created from
			// Base and Device.
			pageSettings();
			Page = new CPLLCSDKDeviceShower(Base, Device);
			Page.establishAttributes(ApplyConfigurationItems);
			Page.establishProperties();
		}

		public override string ToString() => "CPLLCSDKPairedShower-" + Device.Name;
		
		public override void updateDevice(SOLNOTECBaseDevice device) { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShower)}.{nameof(updateDevice)}-{Device.Name}.");
			// The cast throws InvalidCastException if the new device is not a
			// SOLNOTECShowerDevice; the log line above still shows the previous name.
			Device = (SOLNOTECShowerDevice)device; 
		}

		public override void Link() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShower)}.{nameof(Link)}-{Device.Name}; testing? {isTesting}.");
			_name = Device.Name;
			// Outputs are set first so messages the page writes during Link reach the console.
			Page.onConsole = toConsole;
			Page.onException = onException;
			Page.Link();
		}
		
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => 
			applyPaired(Device, action, stepId, values, PreparePage);

		public override void Update() {
			Page.update();
		}

		public override void onInitialize() {
			Page.updateUIInitialize();
		}

		public override void onUpdate() {
			Page.updateUI();
		}

		void disposePaired() {
			// Null-conditional, so disposing before the page exists does nothing.
			Page?.Dispose();
		}

		void PreparePage() { 
			// After a configuration apply, the page is applied with null passed as its device
			// argument.
			applyPage<CPLLCSDKDeviceShower>(Page, null);
		}
	}
}
