/*
 * A cover (blind or curtain) as a paired child: with the platform's native shades a native shade
 * model, else an open/close/stop page titled by the cover's category. A swap of the native
 * setting rebuilds it for the new mode through its (platform, device, testing) constructor.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform {
	public class CPLLCSDKPairedCover : CPLLCSDKPlatformExtension {
		SOLNOTECCoverDevice _cover;
		CPLLCSDKDeviceShade _model;
		CPLLCSDKDeviceTriState _page;

		public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false) : base(owner, device.ID) {
			Device = device;
			_cover = device;
			Base = this;
			Entity = this;
			disposeWrapper = () => { _page?.Dispose(); _model?.Dispose(); };
			_module = "PairedCover";
			isTesting = testing;
			Settings.isTesting = testing;
			UxCategory = Definitions.DeviceUxCategory.Shade;
			string kind = (device.Category == SOLNOTECCoverCat.curtain) ? "Curtain" : "Blind";
			if (owner.useNativeShades) {
				nativeSettings((device.Category == SOLNOTECCoverCat.curtain) ? "drapes" : "shades");
				Settings.promptTransition = device.hasTransition;
				_model = new CPLLCSDKDeviceShade(this, device) { hasPosition = device.hasPosition };
				_model.establishAttributes(ApplyConfigurationItems);
				return;
			}
			Settings.uiTitle = kind;
			Settings.isDevice = true;
			Settings.textOpen = "Open";
			Settings.textClose = "Close";
			Settings.textStop = "Stop";
			Settings.uiOpenFeedback = "Opened";
			Settings.uiCloseFeedback = "Closed";
			Settings.hasOpen = true;
			Settings.hasClose = true;
			pageSettings();
			Settings.promptStop = device.hasStop;
			Settings.promptTransition = true;
			_page = new CPLLCSDKDeviceTriState(this, device);
			_page.establishAttributes(ApplyConfigurationItems);
			_page.establishProperties();
		}

		public override string ToString() => "CPLLCSDKPairedCover-" + _cover.Name;

		public override void Link() {
			onConsole?.Invoke($"{nameof(CPLLCSDKPairedCover)}.{nameof(Link)}-{_cover.Name}; native? {_model != null}.");
			_name = _cover.Name;
			try {
				if (_model != null) {
					_model.onConsole = toConsole;
					_model.onException = onException;
					_model.Link();
					return;
				}
				_page.onConsole = toConsole;
				_page.onException = onException;
				_page.Link();
			}
			catch (Exception ex) {
				onException("CPLLCSDKPairedCover.Link", ex);
			}
		}

		public override void onLicenseExpired() {
			if (_model != null) {
				_model.licenseStateChanged(false);
				return;
			}
			base.onLicenseExpired();
		}

		public override void onIsLicensed() {
			if (_model != null) {
				_model.licenseStateChanged(true);
				return;
			}
			base.onIsLicensed();
		}

		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) =>
			applyPaired(_cover, action, stepId, values, applied);

		public override void Update() {
			if (_model != null) {
				if (isLicensed) _model.Update();
				return;
			}
			_page.update();
		}

		public override void onInitialize() {
			if (_model != null) {
				_model.Update();
				return;
			}
			_page.updateUIInitialize();
		}

		public override void onUpdate() {
			if (_model != null) {
				_model.Update();
				return;
			}
			_page.updateUI();
		}

		void applied() {
			if (_model != null) {
				_model.handleInitialization();
				RaiseDefinitionChangedEvent();
				if (_cover.hasPolling) _cover.pollingUpdate();
				return;
			}
			applyPage(_page, _cover);
		}
	}
}
