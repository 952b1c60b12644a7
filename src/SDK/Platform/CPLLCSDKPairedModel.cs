/*
 * Exposes a device through the ICPLLCDeviceModel interface rather than a specific wrapper. Every
 * refresh path ends in attributesUpdate, which updates the model and then resends properties.
 * Becoming licensed, onInitialize, onUpdate and pairedApplied all call it, but Update calls it
 * only while licensed. pairedApplied first lets the model handle initialization and announces the
 * changed definition, then refreshes and starts polling if the device polls.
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
    public class CPLLCSDKPairedModel : CPLLCSDKPlatformExtension
    {
        #region Constructors

        /// <summary>
        /// A device shown through a native model that model builds with this child as its owner;
        /// a swap rebuilds it with the same model and category (remake).
        /// </summary>
        public CPLLCSDKPairedModel(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, bool testing, Func<ICPLLCOwner, ICPLLCDeviceModel> model, DeviceUxCategory ux = DeviceUxCategory.Other) : base(owner, device.ID)
        {
            Device = device;
            _device = device;

            Base = this;
            Entity = this;

            disposeWrapper = () => (_model as IDisposable)?.Dispose();

            _module = nameof(CPLLCSDKPairedModel);

            isTesting = testing;

            Settings.isTesting = testing;

            UxCategory = ux;

            remake = (t) => new CPLLCSDKPairedModel(owner, device, t, model, ux);

            nativeSettings();
            Settings.promptPolling = device.hasPolling;

            _model = model(this);
            _model.establishAttributes(ApplyConfigurationItems);
        }

        #endregion

        #region Private Properties

        private SOLNOTECBaseDevice _device { get; set; }
        /// <summary>
        /// The model that receives license changes, links and updates.
        /// </summary>
        private ICPLLCDeviceModel _model { get; set; }

        #endregion

        #region Public Properties

        public ICPLLCDeviceModel Model
        {
            get
            {
                return _model;
            }
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            return $"PairedModel: {_device.Name}";
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} updateDevice:");

            _device = device;
        }

        /// <summary>
        /// Output callbacks are set before Link so that linking output is routed. Failures are
        /// reported, not rethrown.
        /// </summary>
        public override void Link()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel.Link {_device.Name} isTesting:{isTesting}");

            _name = _device.Name;

            try
            {
                _model.setOutput(toConsole, onException);
                _model.Link();
            }
            catch (Exception e)
            {
                onException("CPLLCSDKPairedModel.Link", e);
            }
        }

        /// <summary>
        /// Only notifies the model. No refresh follows, unlike onIsLicensed.
        /// </summary>
        public override void onLicenseExpired()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} onLicenseExpired:");

            _model.licenseStateChanged(false);
        }

        /// <summary>
        /// Refreshes at once so the model's state is pushed as soon as licensing allows it.
        /// </summary>
        public override void onIsLicensed()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} isLicensed:");

            _model.licenseStateChanged(true);

            attributesUpdate();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return applyPaired(_device, action, stepId, values, pairedApplied);
        }

        /// <summary>
        /// Properties are resent after the model update so the host receives the values it just
        /// produced.
        /// </summary>
        void attributesUpdate()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} attributesUpdate:");

            _model.Update();

            resendProperties();
        }

        /// <summary>
        /// Unlike onInitialize and onUpdate, this path is skipped while unlicensed.
        /// </summary>
        public override void Update()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} Settings.isLicensed: {isLicensed} isAvailable: {_device.isAvailable}");

            if(isLicensed)
                attributesUpdate();
        }

        public override void onInitialize()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} onInitialize:");

            attributesUpdate();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke($"CPLLCSDKPairedModel:{_device.Name} onUpdate:");

            attributesUpdate();
        }

        /// <summary>
        /// The definition-changed event must come before attributesUpdate, so the resent properties
        /// match the announced definition.
        /// </summary>
        void pairedApplied()
        {
            _model.handleInitialization();

            RaiseDefinitionChangedEvent();

            attributesUpdate();

            if(_device.hasPolling)
                _device.pollingUpdate();
        }

        #endregion
    }
}
