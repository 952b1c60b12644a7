/*
 * Wraps a sensor device, exposing either a native sensor model built for its Kind or a readings
 * page. Linking, licence changes and refreshes go to whichever one exists, and isNative means
 * Model is set. Configuration values pass through applyPaired with PreparePage as the callback.
 * The native path initializes the model, raises a definition change, updates and starts polling.
 * The page path applies the page, shows the display and then raises onApplied, and it is the only
 * path that shows the display.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public partial class CPLLCSDKPairedSensor : CPLLCSDKPlatformExtension {
		SOLNOTECSensorDevice _device;

		SOLNOTECSensorDevice Device {
			get => _device;
			set => _device = value;
		}

		CPLLCSDKDeviceSensorReadings _page;

		CPLLCSDKDeviceSensorReadings Page {
			get => _page;
			set => _page = value;
		}

		CPLLCSDKDeviceSensor _model;

		CPLLCSDKDeviceSensor Model {
			get => _model;
			set => _model = value;
		}

		SOLNOTECSensorKind _kind;

		public SOLNOTECSensorKind Kind => _kind;
		public SOLNOTECSensorDevice Sensor => Device;
		public bool isNative => Model != null;

		/// <summary>
		/// The short overload passes owner.useNativeSensors to the fuller overload, along with the
		/// kind, on/off texts, icons, display pairs and addAttributes callback; these default to
		/// none or null.
		/// </summary>
		public CPLLCSDKPairedSensor(CPLLCSDKPlatform owner, SOLNOTECSensorDevice device, bool testing = false, 
			SOLNOTECSensorKind kind = SOLNOTECSensorKind.none, string textOn = null, string textOff = null, string type = null, string iconOn = null, string iconOff = null, IEnumerable<KeyValuePair<string, string>> display = null, System.Action<CPLLCSDKPairedSensor> addAttributes = null) 
			: this(owner, device, testing, owner.useNativeSensors, kind, textOn, textOff, type, iconOn, iconOff, display, addAttributes) { }

		public override string ToString() => "CPLLCSDKPairedSensor-" + Device.Name;

		/// <summary>
		/// Maps a kind to its on/off words: contactClosure gives "closed"/"open", occupancy gives
		/// "motion"/"clear" and water gives "leak"/"nowater". The kind none, or any other kind,
		/// falls through to "on"/"off".
		/// </summary>
		static void defaultFromKind(SOLNOTECSensorKind kind, out string on, out string off) { 
			switch (kind) { 
				case SOLNOTECSensorKind.contactClosure:
					on = "closed";
					off = "open";
					break;
				case SOLNOTECSensorKind.occupancy:
					on = "motion";
					off = "clear";
					break;
				case SOLNOTECSensorKind.water:
					on = "leak";
					off = "nowater";
					break;
				default:
					on = "on";
					off = "off";
					break;
			}
		}

		/// <summary>
		/// The native model is built directly from Device and Kind. Before that come the native
		/// "sensors" settings, a polling prompt only when the device polls, and removal of the
		/// property UI.
		/// </summary>
		void prepNative() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(prepNative)}-{Device.Name}; sensor kind '{Kind}'.");
			nativeSettings("sensors");
			Settings.promptPolling = Device.hasPolling;
			removePropertiesUI();
			Model = new CPLLCSDKDeviceSensor(this, Device, Kind);
			Model.establishAttributes(ApplyConfigurationItems);
		}

		public override void updateDevice(SOLNOTECBaseDevice device) { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(updateDevice)}-{Device.Name}.");
			// The cast throws InvalidCastException if the platform hands over a device that is not
			// a SOLNOTECSensorDevice.
			Device = (SOLNOTECSensorDevice)device;
		
		}

		public override void Link() { 		
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(Link)}-{Device.Name}; testing? {isTesting}; native? {isNative}.");
			_name = Device.Name;
			try { 
				// Outputs are assigned before Link so anything the model or page logs while
				// linking reaches the console. A throw from either path is reported through
				// onException.
				if (Model != null) { 
					Model.onConsole = toConsole;
					Model.onException = onException;
					Model.Link();
					return;
				}
				Page.onConsole = toConsole;
				Page.onException = onException;
				Page.Link();
			}
			catch (Exception ex) {
				onException("CPLLCSDKPairedSensor.Link", ex);
			}
		}

		public override void onLicenseExpired() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(onLicenseExpired)}-{Device.Name}.");
			if (Model != null) { 
				Model.licenseStateChanged(false);
				return;
			}
			base.onLicenseExpired();
		}

		public override void onIsLicensed() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(onIsLicensed)}-{Device.Name}.");
			// Unlike the security adapter, regaining a licence only informs the model; the next
			// Update call does the refresh.
			if (Model != null) { 
				Model.licenseStateChanged(true);
				return;
			}
			base.onIsLicensed();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => 
			applyPaired(Device, action, stepId, values, PreparePage);

		public override void Update() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(Update)}-{Device.Name}; native? {isNative}, licensed? {isLicensed}, available? {Device.isAvailable}.");
			if (Model != null) { 
				// Unlicensed native sensors skip the refresh here, whereas onInitialize and
				// onUpdate refresh without checking the licence.
				if (isLicensed) HandleUpdate();
				return;
			}
			Page.update();
		}

		public override void onInitialize() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(onInitialize)}-{Device.Name}; native? {isNative}.");
			if (Model != null) { 
				HandleUpdate();
				return;
			}
			Page.updateUIInitialize();
		}

		public override void onUpdate() {
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedSensor)}.{nameof(onUpdate)}-{Device.Name}; native? {isNative}.");
			if (Model != null) { 
				HandleUpdate();
				return;
			}
			Page.updateUI();
		}

		void HandleUpdate() { 
			Model.Update();
			// Model state is refreshed first so the resent properties reflect it.
			resendProperties();
		}

		/// <summary>
		/// The display is shown only on the page path; a native model replaces it.
		/// </summary>
		protected override bool showsDisplay => Model == null;

		/// <summary>
		/// Raised after a page-based apply has shown the display; it is not raised on the native
		/// path.
		/// </summary>
		public System.Action<CPLLCSDKPairedSensor> onApplied;

		void PreparePage() { 
			if (Model != null) { 
				Model.handleInitialization();
				RaiseDefinitionChangedEvent();
				// Only Model.Update runs here, without resendProperties, followed by a one-off
				// poll for polling devices.
				Model.Update();
				if (Device.hasPolling) Device.pollingUpdate();
				return;
			}
			applyPage(Page, Device);
			showDisplay();
			onApplied?.Invoke(this);
		}
	}
}
