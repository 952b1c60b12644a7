/*
 * Exposes a relay as an outlet entity with a toggle/off touch-panel page, actions and events.
 * NetDynamics is present only when the owner reports net dynamics. The constructor then hooks
 * addAttribs into attribute creation and creates a NetDynamics for the device. Every later use of
 * _netDynamics is null-conditional, so outlets without it still link, update and dispose. After
 * configuration, pairedApplied applies the page and, if a "Dynamic" value was received, passes it
 * to NetDynamics.
 */
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Definitions;
using Crestron.DeviceDrivers.EntityModel.Events;
using Crestron.DeviceDrivers.EntityModel.Properties;
using Crestron.DeviceDrivers.SDK.EntityModel;

using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;


namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedOutlet : CPLLCSDKPlatformExtension
    {
        #region Constructors

        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            Base = this;
            Entity = this;

            disposeWrapper = disposePaired;

            _module = nameof(CPLLCSDKPairedOutlet);

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Outlet;

            // Close is labelled "Toggle" and open is "Off", and the default automatic action is
            // "Toggle".
            Settings.ui = "OnOff";
            Settings.coverType = "Simple";
            Settings.uiTitle = "Unknown";
            Settings.isDevice = true;
            Settings.iconClose = "Toggle";
            Settings.textClose = "Toggle";
            Settings.uiClose = "Toggle";
            Settings.uiCloseFeedback = "Toggle";
            Settings.hasClose = true;
            Settings.iconOpen = "Off";
            Settings.textOpen = "Off";
            Settings.uiOpen = "Off";
            Settings.uiOpenFeedback = "Off";
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            // The polling prompt is offered only for devices that poll.
            Settings.promptPolling = _device.hasPolling;
            Settings.promptIcons = true;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "Toggle";

            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;

            Settings.hasActions = true;
            Settings.hasEvents = true;

            _relayDevice = new CPLLCSDKDeviceRelay(Base, _device);

            // The hook must be assigned before establishAttributes, or the extra attributes are
            // never added.
            if(owner.useRelaysAsPower())
                _relayDevice.addAttributes = addAttribs;
            
            _relayDevice.establishAttributes(ApplyConfigurationItems);
            _relayDevice.establishProperties();


            // Left null when the owner has no net dynamics. Link, Update, dispose and
            // pairedApplied all tolerate that.
            if(owner.useRelaysAsPower())
                _netDynamics = new NetDynamics(this, device);
        }

        #endregion

        #region Private Properties

        private SOLNOTECRelayDevice _device { get; set; }
        private NetDynamics _netDynamics;
        private CPLLCSDKDeviceRelay _relayDevice { get; set; }

        #endregion

        #region Public Properties

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"CPLLCSDKPairedOutlet: {_device.Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedOutlet:{_device.Name} updateDevice:");

            _device = (SOLNOTECRelayDevice)device;
        }

        /// <summary>
        /// NetDynamics is run only after the relay has linked, so it starts from a linked device.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedOutlet.Link {_device.Name} isTesting:{isTesting}");            
                        
            _name = _device.Name;

            _relayDevice.onConsole = toConsole;
            _relayDevice.onException = onException;

            _relayDevice.Link();
            _netDynamics?.doAll(toConsole, onException);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_device, action, stepId, values, pairedApplied);
        }

        public override void Update()
        {
            _relayDevice.update();
            _netDynamics?.update();
        }

        public override void onInitialize()
        {
            _relayDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _relayDevice.updateUI();
        }

        void disposePaired()
        {
            _relayDevice?.Dispose();
            _netDynamics?.Dispose();
        }

        /// <summary>
        /// Runs during establishAttributes only when net dynamics are present, calling
        /// Integrator.addAsLight with false.
        /// </summary>
        void addAttribs()
        {
            Integrator.addAsLight(false);
        }

        /// <summary>
        /// Dynamic is applied only when a value was received in this configuration. If none was
        /// received, NetDynamics keeps its current setting.
        /// </summary>
        void pairedApplied()
        {
            applyPage<CPLLCSDKDeviceRelay>(_relayDevice, _device, true);

            if(_netDynamics != null && Integrator.wasReceived("Dynamic"))
                _netDynamics.setDynamic(Integrator.getBool("Dynamic"));
        }

        #endregion
    }
}
