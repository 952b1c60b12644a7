/*
 * Exposes a lock device as an entity that has actions and events but no touch-panel UI. The
 * constructor builds the inner CPLLCSDKDeviceLock and registers attributes, with
 * ApplyConfigurationItems as the configuration callback. Once configuration is applied through
 * applyPaired, pairedApplied retrieves attributes and builds actions and events. It then announces
 * the changed definition, ends the sequence and, if the device polls, starts polling. Link and
 * Update forward to the inner device, and Trigger fires a named event.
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
    public class CPLLCSDKPairedLock : CPLLCSDKPlatformExtension
    {
        #region Constructors

        /// <summary>
        /// Base and Entity must be assigned before the inner lock is built, because it receives
        /// Base.
        /// </summary>
        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            Base = this;
            Entity = this;

            // Set before _lockDevice exists, which is why disposePaired guards against null.
            disposeWrapper = disposePaired;

            _module = nameof(CPLLCSDKPairedLock);

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Lock;

            Settings.hasUi = false;

            Settings.hasActions = true;
            Settings.hasEvents = true;

            _device.hasStop = false;

            // With hasUi false, the UI properties are removed so only the lock's own properties
            // are exposed.
            removePropertiesUI();

            _lockDevice = new CPLLCSDKDeviceLock(Base, _device);
            _lockDevice.establishAttributes(ApplyConfigurationItems);
            _lockDevice.establishProperties();
        }

        #endregion

        #region Private Properties

        private SOLNOTECLockDevice _device { get; set; }
        private CPLLCSDKDeviceLock _lockDevice { get; set; }

        #endregion

        #region Public Properties

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"CPLLCSDKPairedLock: {_device.Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedLock:{_device.Name} updateDevice:");

            _device = (SOLNOTECLockDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedLock.Link {_device.Name} isTesting:{isTesting}");

            _name = _device.Name;

            _lockDevice.onConsole = toConsole;
            _lockDevice.onException = onException;

            _lockDevice.Link();
        }

        public override void Update()
        {
            _lockDevice.Update();
        }

        /// <summary>
        /// An unknown key is ignored and no error is raised.
        /// </summary>
        public override void Trigger(string user)
        {
            onConsole?.Invoke($"CPLLCSDKPairedLock:{_device.Name} Trigger: {user}");

            if(Events.ContainsKey(user))
                Events[user].Trigger();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_device, action, stepId, values, pairedApplied);
        }

        void disposePaired()
        {
            _lockDevice?.Dispose();
        }

        /// <summary>
        /// Actions and events can only be built once attributes are retrieved, and the
        /// definition-changed event must follow them so the host sees the new entries. onEnd runs
        /// before the first poll starts.
        /// </summary>
        void pairedApplied()
        {
            _lockDevice.RetrieveAttributes();
            _lockDevice.establishActions();
            _lockDevice.establishEvents();

            _lockDevice.handleInitialization();

            RaiseDefinitionChangedEvent();

            onEnd();

            if(_device.hasPolling)
                _device.pollingUpdate();
        }

        #endregion
    }
}
