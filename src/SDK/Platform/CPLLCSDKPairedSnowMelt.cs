/*
 * Wraps a snow-melt device as a page-only adapter. The constructor fills Settings and
 * pageSettings, builds a snow-melt page and registers ApplyConfigurationItems, so configuration
 * values flow through applyPaired into PreparePage. Licence handling is left to the base class, and
 * each refresh call forwards straight to the page.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedSnowMelt : CPLLCSDKPlatformExtension {
		SOLNOTECSnowMeltDevice _device;

		SOLNOTECSnowMeltDevice Device {
			get => _device;
			set => _device = value;
		}

		CPLLCSDKDeviceSnowMelt _page;

		CPLLCSDKDeviceSnowMelt Page {
			get => _page;
			set => _page = value;
		}

		public CPLLCSDKPairedSnowMelt(CPLLCSDKPlatform owner, SOLNOTECSnowMeltDevice device, bool testing = false) : base(owner, device.ID) {
			base.Device = device;
			Device = device;
			Base = this; 
			Entity = this;
			// disposePaired is handed to the base as disposeWrapper so the page can be released
			// through it.
			disposeWrapper = disposePaired;
			_module = "PairedSnowMelt";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Other;
			Settings.ui = "pairedsnowmelt.app-customcontrol";
			Settings.coverType = "pairedsnow-drives";
			Settings.uiTitle = "pairedsnow-drives";
			Settings.isDevice = true;
			Settings.iconClose = "pairedclose";
			Settings.iconOpen = "pairedopen";
			// pageSettings runs after the fixed keys are set and before the page is built from
			// Base and Device.
			pageSettings();
			Page = new CPLLCSDKDeviceSnowMelt(Base, Device);
			Page.establishAttributes(ApplyConfigurationItems);
			Page.establishProperties();
		}

		public override string ToString() => "CPLLCSDKPairedSnowMelt-" + Device.Name;

		public override void updateDevice(SOLNOTECBaseDevice device) { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSnowMelt)}.{nameof(updateDevice)}-{Device.Name}.");
			// The cast throws InvalidCastException if the new device is not a
			// SOLNOTECSnowMeltDevice; the log line above still shows the previous name.
			Device = (SOLNOTECSnowMeltDevice)device; 
		}

		public override void Link() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSnowMelt)}.{nameof(Link)}-{Device.Name}; testing? {isTesting}.");
			_name = Device.Name;
			// Outputs are set first so messages the page writes while linking reach the console.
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
			// The page is applied with null as its device argument.
			applyPage<CPLLCSDKDeviceSnowMelt>(Page, null);
		}
	}
}
