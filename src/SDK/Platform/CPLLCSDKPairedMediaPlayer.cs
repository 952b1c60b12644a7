/*
 * Exposes a media player as an entity with a default touch-panel page. The constructor sets the
 * page settings, then builds the inner CPLLCSDKDeviceMediaPlayer and registers its attributes and
 * properties, with ApplyConfigurationItems as the configuration callback. After configuration,
 * pairedApplied only applies the page: it raises no onApplied and starts no polling. Update
 * refreshes the device, while onInitialize and onUpdate refresh its UI.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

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
    public class CPLLCSDKPairedMediaPlayer : CPLLCSDKPlatformExtension
    {
        #region Constructors

        /// <summary>
        /// The settings are assigned before pageSettings runs, so it works from the values set
        /// here.
        /// </summary>
        public CPLLCSDKPairedMediaPlayer(CPLLCSDKPlatform owner, SOLNOTECMediaPlayerDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            Base = this;
            Entity = this;

            disposeWrapper = disposePaired;

            _module = nameof(CPLLCSDKPairedMediaPlayer);

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Other;

            // The UI title starts as the device name, and both open and close icons are "Toggle".
            Settings.ui = "Default";
            Settings.coverType = "Default";
            Settings.uiTitle = device.Name;
            Settings.isDevice = true;
            Settings.iconOpen = "Toggle";
            Settings.iconClose = "Toggle";
            pageSettings();

            _mediaPlayerDevice = new CPLLCSDKDeviceMediaPlayer(Base, _device);
            _mediaPlayerDevice.establishAttributes(ApplyConfigurationItems);
            _mediaPlayerDevice.establishProperties();
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Replaced by updateDevice, but _mediaPlayerDevice keeps the device it was constructed
        /// with.
        /// </summary>
        private SOLNOTECMediaPlayerDevice _device { get; set; }
        private CPLLCSDKDeviceMediaPlayer _mediaPlayerDevice { get; set; }

        #endregion

        #region Public Properties

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"CPLLCSDKPairedMediaPlayer: {_device.Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedMediaPlayer:{_device.Name} updateDevice:");

            _device = (SOLNOTECMediaPlayerDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedMediaPlayer.Link {_device.Name} isTesting:{isTesting}");

            _name = _device.Name;

            _mediaPlayerDevice.onConsole = toConsole;
            _mediaPlayerDevice.onException = onException;

            _mediaPlayerDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_device, action, stepId, values, pairedApplied);
        }

        /// <summary>
        /// Device state refresh only. UI refreshes go through onInitialize and onUpdate.
        /// </summary>
        public override void Update()
        {
            _mediaPlayerDevice.update();
        }

        public override void onInitialize()
        {
            _mediaPlayerDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _mediaPlayerDevice.updateUI();
        }

        /// <summary>
        /// The null check covers disposal during construction, because disposeWrapper is set before
        /// the inner player exists.
        /// </summary>
        void disposePaired()
        {
            _mediaPlayerDevice?.Dispose();
        }

        void pairedApplied()
        {
            applyPage<CPLLCSDKDeviceMediaPlayer>(_mediaPlayerDevice);
        }

        #endregion
    }
}
