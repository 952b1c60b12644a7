/*
 * Exposes a list of relays as one entity whose relay slots and display names can be set by index.
 * Each slot is stored locally under a lock and also forwarded to the inner
 * CPLLCSDKDeviceListRelays. The local copy lets copyTo replay every slot onto another instance.
 * Configuration runs through applyPaired into pairedApplied, which applies the page and always
 * raises onApplied. Update, onInitialize and onUpdate just forward to the inner device.
 */
using System;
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
using Crestron.DeviceDrivers.EntityModel.Base;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedListRelays : CPLLCSDKPlatformExtension
    {
        #region Constructors

        /// <summary>
        /// A page of the relays set on it; with the platform's native power it has no page, only
        /// the slots' switches, names and events, and counts as a power controller. A swap
        /// rebuilds it for the current mode with the same slots (copyTo).
        /// </summary>
        public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            Base = this;
            Entity = this;

            disposeWrapper = () => _listrelaysDevice?.Dispose();

            _module = nameof(CPLLCSDKPairedListRelays);

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = owner.useNativePower ? DeviceUxCategory.PowerController : DeviceUxCategory.Other;

            remake = (t) =>
            {
                CPLLCSDKPairedListRelays next = new CPLLCSDKPairedListRelays(owner, _device, t);
                copyTo(next);
                return next;
            };

            Settings.uiTitle = device.Name;
            Settings.eventItem = "Relay";
            Settings.isDevice = true;

            if (owner.useNativePower)
                nativeSettings();
            else
                pageSettings();
            Settings.hasEvents = true;

            _listrelaysDevice = new CPLLCSDKDeviceListRelays(Base, device);
            _listrelaysDevice.establishAttributes(ApplyConfigurationItems);
            _listrelaysDevice.establishProperties();
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Source of the entity name. Link copies it into _name.
        /// </summary>
        private SOLNOTECBaseDevice _device { get; set; }
        private CPLLCSDKDeviceListRelays _listrelaysDevice { get; set; }

        /// <summary>
        /// Relays by slot index. This lock also guards _deviceNames.
        /// </summary>
        private readonly Dictionary<int, SOLNOTECRelayDevice> _relays = new Dictionary<int, SOLNOTECRelayDevice>();
        /// <summary>
        /// Display names by slot index. They are kept apart from the relays so a name can be set
        /// before or after its relay.
        /// </summary>
        private readonly Dictionary<int, string> _deviceNames = new Dictionary<int, string>();

        #endregion

        #region Public Properties

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"PairedListRelays: {_device.Name}";
        }

        /// <summary>
        /// Logs the old device name, then replaces the device. The next Link call picks up the new
        /// name.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedListRelays:{_device.Name} updateDevice:");

            _device = device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedListRelays.Link {_device.Name} isTesting:{isTesting}");

            _name = _device.Name;

            _listrelaysDevice.onConsole = toConsole;
            _listrelaysDevice.onException = onException;

            _listrelaysDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_device, action, stepId, values, pairedApplied);
        }

        public override void Update()
        {
            _listrelaysDevice.update();
        }

        public override void onInitialize()
        {
            _listrelaysDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _listrelaysDevice.updateUI();
        }

        /// <summary>
        /// Unlike the light wrapper, onApplied fires here no matter what state was left after
        /// configuration.
        /// </summary>
        void pairedApplied()
        {
            applyPage<CPLLCSDKDeviceListRelays>(_listrelaysDevice);

            onApplied?.Invoke(this);
        }

        #endregion

        #region Specific

        public Action<CPLLCSDKPairedListRelays> onApplied;

        /// <summary>
        /// A repeated index overwrites the earlier relay. A null relay is accepted and stored as
        /// is.
        /// </summary>
        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            onConsole?.Invoke($"CPLLCSDKPairedListRelays:{_device.Name} setRelay: {index} {relay?.Name}");

            lock (_relays)
            {
                _relays[index] = relay;
            }

            _listrelaysDevice.setRelay(index, relay);
        }

        /// <summary>
        /// Both dictionaries are snapshotted under the lock and replayed outside it. The target's
        /// setRelay and setDeviceName take the target's own lock, so this lock is never held at the
        /// same time. The target gets this instance's onApplied handler and the listed UI settings,
        /// then each relay and name, for example slots 0 and 1 with names "A" and "B".
        /// </summary>
        void copyTo(CPLLCSDKPairedListRelays target)
        {
            onConsole?.Invoke($"CPLLCSDKPairedListRelays:{_device.Name} copyTo:");

            List<KeyValuePair<int, SOLNOTECRelayDevice>> relays;
            List<KeyValuePair<int, string>> names;

            lock (_relays)
            {
                relays = new List<KeyValuePair<int, SOLNOTECRelayDevice>>(_relays);
                names = new List<KeyValuePair<int, string>>(_deviceNames);
            }

            target.onApplied = onApplied;
            target.Settings.uiTitle = Settings.uiTitle;
            target.Settings.eventItem = Settings.eventItem;
            target.Settings.iconClose = Settings.iconClose;
            target.Settings.isDevice = Settings.isDevice;
            target.Settings.hasEvents = Settings.hasEvents;

            foreach (var relay in relays)
                target.setRelay(relay.Key, relay.Value);

            foreach (var name in names)
                target.setDeviceName(name.Key, name.Value);
        }

        /// <summary>
        /// The name is kept locally even when the inner device returns false.
        /// </summary>
        public bool setDeviceName(int index, string name)
        {
            onConsole?.Invoke($"CPLLCSDKPairedListRelays:{_device.Name} setDeviceName: {index} {name}");

            lock (_relays)
            {
                _deviceNames[index] = name;
            }

            return _listrelaysDevice.setDeviceName(index, name);
        }

        /// <summary>
        /// Raises the definition-changed event after refreshing so the host re-reads the updated
        /// names.
        /// </summary>
        public void refreshNames()
        {
            onConsole?.Invoke($"CPLLCSDKPairedListRelays:{_device.Name} refreshNames:");

            _listrelaysDevice.refreshNames();

            RaiseDefinitionChangedEvent();
        }

        #endregion
    }
}
