/*
 * Wraps a paired light so the control system can link, configure, license and refresh it.
 * Configuration goes through applyPaired, which calls back into pairedApplied. pairedApplied
 * primes polling and, when eDict is empty, raises onApplied. Link and Update forward to the inner
 * CPLLCSDKDeviceLight, and any exception they throw is reported through onException rather than
 * rethrown. License changes only flip the IsLicensed property, and Update does nothing while the
 * wrapper is unlicensed.
 */
using System;

using System.Collections.Generic;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        #region Constructors

        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice light, bool testing = false) : this(owner, light, testing, null)
        {
        }

        /// <summary>
        /// A native light. refresh runs at the end of Link; a relay used as a light also gets the
        /// "Use as Light" item, so the user can hand it back to the outlet (updateFromRelay).
        /// </summary>
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice light, bool testing, Action<CPLLCSDKPairedLight> refresh) : base(owner, light.ID)
        {
            Device = light;
            _light = light;
            _refresh = refresh;

            Base = this;
            Entity = this;

            disposeWrapper = () => _lightDevice?.Dispose();

            _module = nameof(CPLLCSDKPairedLight);

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Light;

            nativeSettings();
            Settings.promptPolling = light.hasPolling;

            _lightDevice = new CPLLCSDKDeviceLight(Base, light);
            if (light is SOLNOTECRelayAsLight)
                _lightDevice.addAttributes = () => Integrator.addAsLight(true);
            _lightDevice.establishAttributes(ApplyConfigurationItems);
        }

        #endregion

        #region Private Properties

        /// <summary>
        /// Light model that Update syncs and polls. updateDevice swaps it in place, but
        /// _lightDevice keeps whatever device it was built with.
        /// </summary>
        private SOLNOTECLightDevice _light { get; set; }
        /// <summary>
        /// Inner entity that does the real link and update work.
        /// </summary>
        private CPLLCSDKDeviceLight _lightDevice { get; set; }
        private Action<CPLLCSDKPairedLight> _refresh;

        #endregion

        #region Public Properties

        public SOLNOTECLightDevice Light
        {
            get
            {
                return _light;
            }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Raised from pairedApplied only when eDict holds no entries after configuration is
        /// applied.
        /// </summary>
        public Action<CPLLCSDKPairedLight> onApplied;

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"PairedLight: {_light.Name}";
        }

        /// <summary>
        /// The log line uses the name of the light being replaced, read before the swap. The cast
        /// throws InvalidCastException if the device is not a SOLNOTECLightDevice.
        /// </summary>
        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedLight:{_light.Name} updateDevice:");

            _light = (SOLNOTECLightDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedLight:{_light.Name} Settings.isDimmable: {_light.isDimmable} isColor:{_light.isColor} isCCT: {_light.isCCT}");

            try
            {
                // Hooks up the output callbacks before Link, so messages from linking are routed
                // through this wrapper.
                _lightDevice.onConsole = toConsole;
                _lightDevice.onException = onException;
                _lightDevice.Link();
                _refresh?.Invoke(this);
            }
            catch (Exception e)
            {
                onException("CPLLCSDKPairedLight.Link", e);
            }
        }

        public override void onLicenseExpired()
        {
            onConsole?.Invoke($"CPLLCSDKPairedLight:{_light.Name} onLicenseExpired:");

            ((SOLNOTECProperty<bool>)Properties["IsLicensed"]).Value = false;
        }

        public override void onIsLicensed()
        {
            onConsole?.Invoke($"CPLLCSDKPairedLight:{_light.Name} isLicensed:");

            ((SOLNOTECProperty<bool>)Properties["IsLicensed"]).Value = true;
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_light, action, stepId, values, pairedApplied);
        }

        /// <summary>
        /// Nothing reaches the device while unlicensed. A relay driven as a light is synced first
        /// so _lightDevice.Update pushes current state.
        /// </summary>
        public override void Update()
        {
            onConsole?.Invoke($"CPLLCSDKPairedLight:{_light.Name} Settings.isLicensed: {isLicensed} isOn: {_light.isOn}, isAvailable: {_light.isAvailable}");

            if (!isLicensed)
                return;

            try
            {
                (_light as SOLNOTECRelayAsLight)?.sync();

                _lightDevice.Update();
            }
            catch (Exception e)
            {
                onException("CPLLCSDKPairedLight.Update", e);
            }
        }

        /// <summary>
        /// Runs once configuration is accepted. A polled light gets its initialization handled
        /// before the first poll, so the poll result lands on a ready entity.
        /// </summary>
        void pairedApplied()
        {
            if (_light.hasPolling)
            {
                _lightDevice.handleInitialization();
                _light.pollingUpdate();
            }

            if (eDict.Count == 0)
                onApplied?.Invoke(this);
        }

        #endregion

        #region Specific

        /// <summary>
        /// Shows the relay's state on a relay used as a light, and hands a "Use as Light" choice the
        /// user applied to the platform's power relays (unchecked turns it back into an outlet).
        /// </summary>
        public void updateFromRelay()
        {
            SOLNOTECRelayAsLight relay = _light as SOLNOTECRelayAsLight;
            onConsole?.Invoke($"CPLLCSDKPairedLight:{_light.Name} updateFromRelay: {relay != null}");

            if (relay == null)
                return;

            if (Integrator != null && Integrator.wasReceived("Dynamic"))
                Owner.setRelayAsPower(relay.Relay, Integrator.getBool("Dynamic"));

            Update();
        }

        #endregion
    }
}
