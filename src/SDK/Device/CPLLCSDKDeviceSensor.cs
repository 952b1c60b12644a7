/*
 * A sensor as a native device of the host: no page, only its state under the property its kind
 * names ("Contact", "Occupancy", "Leak", or "State" for none) and "Is Online" (licensed and
 * available). Its setup has a polling item when the settings prompt for one.
 */
using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSensor : ICPLLCDeviceModel
    {
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECSensorDevice device;
        private readonly SOLNOTECSensorKind kind;
        private SOLNOTECProperty<bool> state;
        private SOLNOTECProperty<bool> online;
        private bool licensed = true;

        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }

        public CPLLCSDKDeviceSensor(ICPLLCOwner owner, SOLNOTECSensorDevice device, SOLNOTECSensorKind kind)
        {
            this.owner = owner;
            this.device = device;
            this.kind = kind;
        }

        /// <summary>
        /// The property the kind's state is published under.
        /// </summary>
        public string stateId
        {
            get
            {
                switch (kind)
                {
                    case SOLNOTECSensorKind.contactClosure: return "Contact";
                    case SOLNOTECSensorKind.occupancy: return "Occupancy";
                    case SOLNOTECSensorKind.water: return "Leak";
                    default: return "State";
                }
            }
        }

        public void setOutput(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            owner.beginExtension();
            if (owner.Settings.promptPolling)
                owner.nd.addPolling(device);
            owner.endExtension(func);
        }

        public void Link()
        {
            onConsole?.Invoke($"Sensor.Link() for {device.Name} - {kind}");
            handleInitialization();
            Update();
        }

        /// <summary>
        /// Declares the properties the host reads, once.
        /// </summary>
        public void handleInitialization()
        {
            if (state != null)
                return;
            owner.Properties[stateId] = state = new SOLNOTECProperty<bool>(owner, stateId);
            owner.Properties[CPLLCSDKDevice.ioLicensedState] = online = new SOLNOTECProperty<bool>(owner, CPLLCSDKDevice.ioLicensedState);
        }

        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke($"Sensor.licenseStateChanged() for {device.Name} - {state}");
            licensed = state;
            Update();
        }

        public void Update()
        {
            try
            {
                if (state == null)
                    return;
                state.Value = device.isOn;
                online.Value = licensed && device.isAvailable;
            }
            catch (Exception ex) { onException?.Invoke($"{device.Name}.Sensor.Update() has an exception!", ex); }
        }
    }
}
