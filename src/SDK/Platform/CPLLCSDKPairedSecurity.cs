/*
 * Wraps a security-panel device for the platform, using either a native model (Model) or a
 * configurable page (Page), and routes every lifecycle call to whichever one exists. isNative just
 * means Model is set, so each method checks Model first and otherwise falls back to Page or the
 * base class. Configuration values go through applyPaired with PreparePage as the callback. On the
 * native path, PreparePage initializes the model, raises a definition change, pushes state and
 * starts polling. Link must run before any refresh so the model or page has its console and
 * exception outputs.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public partial class CPLLCSDKPairedSecurity : CPLLCSDKPlatformExtension {
		SOLNOTECBaseDevice _device;

		SOLNOTECBaseDevice Device {
			get => _device;
			set => _device = value;
		}

		ICPLLCDevicePage _page;

		ICPLLCDevicePage Page {
			get => _page;
			set => _page = value;
		}

		ICPLLCDeviceModel _model;

		ICPLLCDeviceModel Model {
			get => _model;
			set => _model = value;
		}
	
		public SOLNOTECBaseDevice Security => Device;
		public bool isNative => Model != null;

		/// <summary>
		/// The shorter overload passes the owner's useNativeSecurity flag as the extra argument to
		/// the fuller overload.
		/// </summary>
		public CPLLCSDKPairedSecurity(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, Func<ICPLLCOwner, ICPLLCDeviceModel> native, Func<ICPLLCOwner, ICPLLCDevicePage> page, bool testing = false) 
			: this(owner, device, native, page, testing, owner.useNativeSecurity) { }

		public override string ToString() => "CPLLCSDKPairedSecurity-" + Device.Name;

		/// <summary>
		/// Native preparation sets the security UX category and applies the "security_alarm" native
		/// settings. It offers a polling prompt only when the device polls and drops the property
		/// UI. It then builds the model from the factory with this adapter as its owner and
		/// registers ApplyConfigurationItems for the model's attributes.
		/// </summary>
		void prepWithNative(Func<ICPLLCOwner, ICPLLCDeviceModel> native) {
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(prepWithNative)}-{Device.Name}; use native.");
			UxCategory = Definitions.DeviceUxCategory.SecuritySystem;
			nativeSettings("security_alarm");
			Settings.promptPolling = Device.hasPolling;
			removePropertiesUI();
			Model = native(this);
			Model.establishAttributes(ApplyConfigurationItems);
		}

		/// <summary>
		/// Only the local Device reference is swapped, and the log line runs before the assignment,
		/// so it shows the old name.
		/// </summary>
		public override void updateDevice(SOLNOTECBaseDevice device) {
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(updateDevice)}-{Device.Name}.");
			Device = device;
		}

		public override void Link() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(Link)}-{Device.Name}; testing? {isTesting}; native? {isNative}.");
			_name = Device.Name;
			try { 
				// The native and page paths exclude each other: after linking the model the method
				// returns, so Page is not linked. Any exception from either path is reported
				// through onException rather than thrown.
				if (Model != null) { 
					Model.setOutput(toConsole, onException);
					Model.Link();
					return;
				}
				Page.setOutput(toConsole, onException);
				Page.Link();
			}
			catch (Exception ex) {
				onException("CPLLCSDKPairedSecurity.Link", ex);
			}
		}

		public override void onLicenseExpired() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(onLicenseExpired)}-{Device.Name}; native? {isNative}.");
			if (Model != null) { 
				Model.licenseStateChanged(false);
				return;
			}
			base.onLicenseExpired();
		}

		public override void onIsLicensed() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(onIsLicensed)}-{Device.Name}; native? {isNative}.");
			// Besides telling the model, a native adapter refreshes state and resends properties
			// at once, so the newly licensed entity shows current values.
			if (Model != null) { 
				Model.licenseStateChanged(true);
				HandleUpdate();
				return;
			}
			base.onIsLicensed();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => 
			applyPaired(Device, action, stepId, values, PreparePage);

		public override void Update() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(Update)}-{Device.Name}; native? {isNative}, licensed? {isLicensed}, available? {Device.isAvailable}.");
			if (Model != null) { 
				// Unlicensed native adapters skip the refresh here, while onInitialize and
				// onUpdate below refresh regardless of licence.
				if (isLicensed) HandleUpdate();
				return;
			}
			Page.update();
		}

		public override void onInitialize() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(onInitialize)}-{Device.Name}; native? {isNative}.");
			if (Model != null) { 
				HandleUpdate();
				return;
			}
			Page.updateUIInitialize();
		}

		public override void onUpdate() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(onUpdate)}-{Device.Name}; native? {isNative}.");
			if (Model != null) { 
				HandleUpdate();
				return;
			}
			Page.updateUI();
		}

		void HandleUpdate() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSecurity)}.{nameof(HandleUpdate)}-{Device.Name}.");
			// Model.Update comes before resendProperties so the properties sent carry the
			// refreshed values.
			Model.Update();
			resendProperties();
		}

		void PreparePage() { 
			if (Model != null) { 
				Model.handleInitialization();
				RaiseDefinitionChangedEvent();
				HandleUpdate();
				// Polling is started once after setup, and only for devices that report
				// hasPolling.
				if (Device.hasPolling) Device.pollingUpdate();
				return;
			}
			applyPage(Page, Device);
		}
	}
}
