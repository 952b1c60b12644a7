/*
 * Wraps a relay device for the platform: the relay supplies the name, and a display-side relay
 * object and an optional presence monitor are linked, refreshed and driven with it. Link should
 * run before Update or the UI handlers, because it attaches the display's console and exception
 * handlers and links the monitor. Configuration steps go to applyPaired with pairedApplied passed as a
 * callback. That callback applies the page to the display, forwards the monitor setting if one
 * arrived, shows the display and then raises onApplied.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Newtonsoft.Json;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// A switch device paired with a relay, with an optional presence monitor.
	/// </summary>
	public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
    {
		#region Constructors

		/// <summary>
		/// A plain switch: a relay the platform may also use as a light.
		/// </summary>
		public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : this(owner, device, testing, null)
		{
		}

		/// <summary>
		/// A switch whose relay follows the presence monitor, when one is given; its setup then
		/// has the "disconnectMonitor" item. A swap rebuilds it with the same monitor.
		/// </summary>
		public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, SOLNOTECPresenceMonitor presence) : base(owner, device.ID)
		{
			this.Device = device;
			this._relayDevice = device;
			this._presenceDevice = presence;
			this._isPlain = presence == null;

			this.Base = this;
			this.Entity = this;

			this.disposeWrapper = () => this._displayDevice?.Dispose();

			this._module = nameof(CPLLCSDKPairedSwitch);

			this.isTesting = testing;
			this.Settings.isTesting = testing;

			this.UxCategory = Definitions.DeviceUxCategory.Outlet;

			this.remake = (t) => new CPLLCSDKPairedSwitch(owner, device, t, presence);

			this.Settings.ui = "OnOff";
			this.Settings.coverType = "Simple";
			this.Settings.uiTitle = "Switch";
			this.Settings.isDevice = true;
			this.Settings.iconClose = "On";
			this.Settings.textClose = "Toggle";
			this.Settings.uiClose = "Toggle";
			this.Settings.uiCloseFeedback = "On";
			this.Settings.hasClose = true;
			this.Settings.iconOpen = "Off";
			this.Settings.textOpen = "Off";
			this.Settings.uiOpen = "Off";
			this.Settings.uiOpenFeedback = "Off";
			this.Settings.hasOpen = true;
			this.pageSettings();
			this.Settings.promptPolling = device.hasPolling;

			this._displayDevice = new CPLLCSDKDeviceRelay(this.Base, device);
			if (presence != null)
				this._displayDevice.addAttributes = () => this.Integrator.addDisconnectMonitor(false);
			this._displayDevice.establishAttributes(this.ApplyConfigurationItems);
			this._displayDevice.establishProperties();
		}

		#endregion

		#region Properties

        private SOLNOTECRelayDevice _relayDevice { get; set; }

        private SOLNOTECPresenceMonitor _presenceDevice { get; set; }

		private CPLLCSDKDeviceRelay _displayDevice { get; set; }

        private bool _isPlain { get; set; }

        public bool isPlain => this._isPlain;

		public SOLNOTECRelayDevice Relay => this._relayDevice;
        
        /// <summary>
        /// Raised with this switch at the very end of pairedApplied; when null, nothing is raised.
        /// </summary>
        public Action<CPLLCSDKPairedSwitch> onApplied;

        #endregion

        #region Representation

        public override string ToString()
        {
            // Reads the relay's name, so a relay must be set before this is called.
            return $"{this.Relay.Name}";
        }

        #endregion

        #region Management

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("Initializing relay '" + this.Relay.Name + "'...");
            
            // The cast throws InvalidCastException for any device that is not a
            // SOLNOTECRelayDevice.
            this._relayDevice = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format("{0} Linking to relay '{1}' (Is Testing? {2})", "[CPLLCSDKPairedSwitch]", this.Relay.Name, this.isTesting));

            // The extension takes the relay's name as its own.
            this._name = this.Relay.Name;
            // Handlers are attached before the display's Link so that its own linking can already
            // log and report errors.
            this._displayDevice.onConsole = toConsole;
            this._displayDevice.onException = this.onException;
            this._displayDevice.Link();

            // The presence monitor is optional; without it only the display is linked.
            if (this._presenceDevice != null)
                this._presenceDevice.Link(toConsole, this.onException);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return this.applyPaired(this.Relay, action, stepId, values, this.pairedApplied);
        }
        
		public override void Update()
        {
            this._displayDevice.update();
            // Without a monitor only the display is refreshed.
            this._presenceDevice?.updatePresence();
        }

        #endregion

        #region Event Handlers

        public override void onInitialize()
        {
            this._displayDevice.updateUIInitialize();
        }

		public override void onUpdate()
        {
            this._displayDevice.updateUI();
        }

		public bool deviceEvent(string name)
        {
            onConsole?.Invoke("Initializing relay '" + this.Relay.Name + "' event call for '" + name);

            // Gives false when there is no display device.
            return this._displayDevice?.deviceEvent(name) ?? false;
        }

        #endregion

        #region Helpers

        private void pairedApplied()
        {
            this.applyPage<CPLLCSDKDeviceRelay>(this._displayDevice, this.Relay, true);

            // The setting is forwarded only when this step carried disconnectMonitor, so other
            // steps leave the monitor as it was.
            if (this._presenceDevice != null && Integrator.wasReceived("disconnectMonitor"))
                this._presenceDevice.connectMonitor(Integrator.getBool("disconnectMonitor"));

            this.showDisplay();

            onApplied?.Invoke(this);
        }

        #endregion
    }
}
