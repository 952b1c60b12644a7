/*
 * Wraps an open/close/stop device as a shade. It uses a native shade model only when native is
 * requested and the device is a cover; otherwise it uses a tri-state page whose Settings keys and
 * prompts are filled in the constructor. Lifecycle calls check Model first and fall back to Page
 * or the base class. Configuration values pass through applyPaired into PreparePage, which always
 * rebuilds the favourite actions but runs initialization only while eDict is empty. Disposal
 * releases whichever of Page and Model was created.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension {
		SOLNOTECTriStateDevice _device;

		SOLNOTECTriStateDevice Device {
			get => _device;
			set => _device = value;
		}

		CPLLCSDKDeviceTriState _page;

		CPLLCSDKDeviceTriState Page {
			get => _page;
			set => _page = value;
		}

		CPLLCSDKDeviceShade _model;

		CPLLCSDKDeviceShade Model {
			get => _model;
			set => _model = value;
		}

		/// <summary>
		/// Base, Entity and disposeWrapper point back at this adapter, and Device is stored both in
		/// the base and locally. If native is true but the device is not a SOLNOTECCoverDevice,
		/// setup falls through to the page path.
		/// </summary>
		public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false, bool native = false, bool position = false) : base(owner, device.ID) {
			base.Device = device;
			Device = device;
			Base = this; 
			Entity = this;
			disposeWrapper = disposePaired;
			_module = "PairedShade";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Shade;
			if (native && device is SOLNOTECCoverDevice c) { 
				prepWithNative(c, position);
				return;
			}
			Settings.ui = "app-shades";
			Settings.hasAuto = true;
			Settings.coverType = "drapes";
			Settings.uiTitle = "Shade";
			Settings.isDevice = true;
			Settings.iconClose = "icon-drapes-close";
			Settings.textClose = "Close";
			Settings.uiClose = "app-shades-nudge-close";
			Settings.uiCloseFeedback = "app-shades-feedback-farther";
			Settings.uiClosing = "app-shades-closing";
			Settings.hasClose = true;
			Settings.iconStop = "icon-tasksstop--white";
			Settings.textStop = "Stop";
			Settings.uiStop = "app-shades-stop";
			Settings.uiOpening = "app-shades-opening";
			Settings.iconOpen = "icon-drapes-open";
			Settings.textOpen = "Open";
			Settings.uiOpen = "app-shades-nudge-open";
			Settings.uiOpenFeedback = "app-shades-feedback-closer";
			Settings.hasOpen = true;
			Settings.uiAutoMinutes = "app-shades-automatic-secs";
			Settings.uiAutoSeconds = "app-shades-automatic-secs";
			Settings.promptScreen = true;
			Settings.promptFields = true;
			Settings.promptAuto = true;
			Settings.promptAutoSeconds = true;
			// The stop prompt follows the device's own hasStop, while the other prompts are always
			// on.
			Settings.promptStop = device.hasStop;
			Settings.promptTransition = true;
			Settings.promptIcons = true;
			Settings.defAuto = "15900";
			// The page gets ApplyConfigurationItems so its attribute changes come back through
			// applyPaired, and then it registers its properties.
			Page = new CPLLCSDKDeviceTriState(Base, Device);
			Page.establishAttributes(ApplyConfigurationItems);
			Page.establishProperties();
		}

		public override string ToString() => "CPLLCSDKPairedShade-" + Device.Name;

		void prepWithNative(SOLNOTECCoverDevice c, bool position) { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(prepWithNative)}-{Device.Name}, position? {position} hasTransition? {c.hasTransition}.");
			// The transition prompt follows the cover's hasTransition. hasPosition comes from the
			// constructor argument and is set before attributes are established.
			nativeSettings("drapes");
			Settings.promptTransition = c.hasTransition;
			removePropertiesUI();
			Model = new CPLLCSDKDeviceShade(this, c);
			Model.hasPosition = position;
			Model.establishAttributes(ApplyConfigurationItems);
		}

		public override void updateDevice(SOLNOTECBaseDevice device) { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(updateDevice)}-{Device.Name}.");
			// The cast throws InvalidCastException for a device that is not a
			// SOLNOTECTriStateDevice.
			Device = (SOLNOTECTriStateDevice)device; 
		}

		public override void Link() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(Link)}-{Device.Name}; testing? {isTesting}; native? {Model != null}.");
			_name = Device.Name;
			try { 
				// Only one of the model and the page is linked; errors are reported through
				// onException instead of propagating.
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
				onException("CPLLCSDKPairedShade.Link", ex);
			}
		}

		public override void onLicenseExpired() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(onLicenseExpired)}-{Device.Name}.");
			if (Model != null) { 
				Model.licenseStateChanged(false);
				return;
			}
			base.onLicenseExpired();
		}

		public override void onIsLicensed() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(onIsLicensed)}-{Device.Name}.");
			if (Model != null) { 
				Model.licenseStateChanged(true);
				return;
			}
			base.onIsLicensed();
		}

		/// <summary>
		/// Both actions are removed first so repeated applies never stack duplicates, and a device
		/// that is not a cover ends with neither action. Each re-added action calls the captured
		/// cover. For example, a cover with hasFavorite but not hasSaveFavorite gets only "Set To
		/// Favorite".
		/// </summary>
		void addFavoriteComp() { 
			var cover = Device as SOLNOTECCoverDevice;
			onConsole?.Invoke($"CPLLCSDKPairedShade.addFavoriteComp; {Device.Name}, hasFavorite {cover?.hasFavorite} hasSaveFavorite {cover?.hasSaveFavorite}.");
			SOLNOTECAction.Remove(this, "setToFavorite");
			SOLNOTECAction.Remove(this, "saveToFavorite");
			if (cover == null) return;
			if (cover.hasFavorite) SOLNOTECAction.Create(this, "setToFavorite", "Set To Favorite").onExecuted = (id, args) => cover.setFavorite();
			if (cover.hasSaveFavorite) SOLNOTECAction.Create(this, "saveToFavorite", "Save As Favorite").onExecuted = (id, args) => cover.saveFavorite();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) =>
			applyPaired(Device, action, stepId, values, PreparePage);

		public override void Update() {
			if (Model != null) { 
				onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(Update)}-{Device.Name}; licensed? {isLicensed}, state {Device.state}, available? {Device.isAvailable}.");
				// The native model refreshes here only while licensed; onInitialize and onUpdate
				// refresh it regardless.
				if (isLicensed) Model.Update();
				return;
			}
			Page.update();
		}

		public override void onInitialize() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(onInitialize)}-{Device.Name}.");
			if (Model != null) { 
				Model.Update();
				return;
			}
			Page.updateUIInitialize();
		}

		public override void onUpdate() { 
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(onUpdate)}-{Device.Name}.");
			if (Model != null) { 
				Model.Update();
				return;
			}
			Page.updateUI();
		}

		void disposePaired() {
			// Null-conditional calls are used because the constructor creates only one of the two.
			Page?.Dispose();
			Model?.Dispose();
		}

		void PreparePage() { 
			addFavoriteComp();
			// Once eDict holds any entry, later applies stop after rebuilding the favourite
			// actions. Model initialization and polling therefore run only while eDict is empty.
			if (eDict.Count != 0) return;
			if (Model != null) { 
				Model.handleInitialization();
				RaiseDefinitionChangedEvent();
				// There is no Model.Update here; the poll for polling devices is the only refresh
				// after initialization.
				if (Device.hasPolling) Device.pollingUpdate();
				return;
			}
			applyPage(Page, Device);
		}
	}
}
