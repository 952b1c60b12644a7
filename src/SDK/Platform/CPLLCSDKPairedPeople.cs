/*
 * Shows a relay input as a read-only presence sensor. It has events and feedback, but no actions,
 * no automatic mode and no click commands. The abstract base holds all the behaviour, and
 * subclasses differ only in the labels they pass in. Configuration runs through applyPaired into
 * pairedApplied, which applies the page for the relay. Link, Update and the UI refreshes forward
 * to the inner CPLLCSDKDeviceRelay.
 */
using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Definitions;
using Crestron.DeviceDrivers.EntityModel.Events;
using Crestron.DeviceDrivers.EntityModel.Properties;
using Crestron.DeviceDrivers.SDK.EntityModel;

using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    /// <summary>
    /// Person sensor built entirely from labels passed to the base.
    /// </summary>
    public class CPLLCSDKPairedPerson : CPLLCSDKPairedPresence
    {
        #region Constructors

        /// <summary>
        /// Traced through the base: textClose becomes "Close" with feedback "Present", and textOpen
        /// becomes "Absent" with feedback "Close". Logs and ToString read "PairedPerson: name".
        /// </summary>
        public CPLLCSDKPairedPerson(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) :
            base(owner, device, testing, "PairedPerson", "PersonSensor", "Person", "Close", "Present", "Absent", "Close")
        {

        }

        #endregion
    }

    /// <summary>
    /// Subclasses supply the module name, cover type, title and on/off labels. The presence
    /// wrapping itself is shared.
    /// </summary>
    public abstract class CPLLCSDKPairedPresence : CPLLCSDKPlatformExtension
    {
        #region Constructors

        /// <summary>
        /// The module argument becomes _module, and through _paired it prefixes every log and
        /// ToString.
        /// </summary>
        protected CPLLCSDKPairedPresence(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing, string module, string type, string title, string textOn, string uiOn, string textOff, string uiOff) : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            Base = this;
            Entity = this;

            disposeWrapper = disposePaired;

            _module = module;

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = "OnOff";

            Settings.hasAuto = false;

            Settings.coverType = type;

            Settings.uiTitle = title;
            Settings.iconClose = "Close";

            Settings.textClose = textOn;
            // The close and open commands are empty, so only the feedback labels show state, in
            // line with hasActions false.
            Settings.uiClose = "";

            Settings.uiCloseFeedback = uiOn;

            Settings.iconOpen = "Open";

            Settings.textOpen = textOff;
            Settings.uiOpen = "";

            Settings.uiOpenFeedback = uiOff;

            // Only the screen, fields and icons prompts are offered. Click, PIN, auto and polling
            // stay hidden for a sensor.
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = true;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptAutoSeconds = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = true;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "Toggle";

            Settings.hasEvents = true;
            Settings.hasActions = false;
            Settings.hasFeedbackActions = false;

            // eatClick is set and defClick is false, consistent with a tile that offers no click
            // action.
            Settings.eatClick = true;

            _relayDevice = new CPLLCSDKDeviceRelay(Base, _device);
            _relayDevice.establishAttributes(ApplyConfigurationItems);
            _relayDevice.establishProperties();
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Alias of _module, so the label is set once in the constructor and reused.
        /// </summary>
        private string _paired { get { return _module; } }
        private SOLNOTECRelayDevice _device { get; set; }
        private CPLLCSDKDeviceRelay _relayDevice { get; set; }

        #endregion

        #region Public Properties

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"{_paired}: {_device.Name}";
        }

        /// <summary>
        /// The cast throws InvalidCastException for any device that is not a relay.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{_paired}:{_device.Name} updateDevice:");

            _device = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_paired}.Link {_device.Name} isTesting:{isTesting}");

            _name = _device.Name;

            _relayDevice.onConsole = toConsole;
            _relayDevice.onException = onException;

            _relayDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_device, action, stepId, values, pairedApplied);
        }

        public override void Update()
        {
            _relayDevice.update();
        }

        public override void onInitialize()
        {
            _relayDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _relayDevice.updateUI();
        }

        /// <summary>
        /// Null-conditional because disposeWrapper is assigned before _relayDevice is created.
        /// </summary>
        void disposePaired()
        {
            _relayDevice?.Dispose();
        }

        /// <summary>
        /// Passes the device and true, the same call the outlet makes.
        /// </summary>
        void pairedApplied()
        {
            applyPage<CPLLCSDKDeviceRelay>(_relayDevice, _device, true);
        }

        #endregion
    }
}
