/*
 * A sensor as a native device of the host: no page, only its state under the property its kind
 * names ("Contact", "Occupancy", "Leak", or "State" for none) and "Is Online" (licensed and
 * available). Its setup has a polling item when the settings prompt for one.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceSensor : CPLLCSDKDeviceBase, ICPLLCDeviceModel
    {
        private readonly SOLNOTECSensorKind kind;
        private SOLNOTECProperty<bool> state;

        public CPLLCSDKDeviceSensor(ICPLLCOwner owner, SOLNOTECSensorDevice device, SOLNOTECSensorKind kind) : base(owner, device, "Sensor")
        {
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

        protected override void established()
        {
            onConsole?.Invoke($"{name}.established() for {baseDevice.Name} - {kind}");
            property<bool>(CPLLCSDKDevice.ioLicensedState);
            state = property<bool>(stateId);
        }

        public void Link() { publish(); }
        public void handleInitialization() { publish(); }
        public void Update() { publish(); }

        protected override void refresh()
        {
            state.Value = baseDevice.isOn;
        }
    }
}
