/*
 * A relay shown as a light (an outlet the user chose to use as a light): it has the relay's ID,
 * sync copies the relay's name, state, availability and polling, and the light's commands switch
 * the relay.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            Relay = relay;
            ID = relay.ID;
            Address = relay.Address;
            MAC = relay.MAC;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            URL = relay.URL;
            hasPolling = relay.hasPolling;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;
            sync();
        }

        public SOLNOTECRelayDevice Relay { get; }

        public void sync()
        {
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            isInitialized = Relay.isInitialized;
            level = isOn ? 1 : 0;
        }

        public override void setOn(bool on)
        {
            Relay.setOn(on);
            sync();
        }

        /// <summary>
        /// A relay has no level: any level above 0 switches it on.
        /// </summary>
        public override void setLevel(double value)
        {
            setOn(value > 0);
        }

        public override void pollingUpdate()
        {
            Relay.pollingUpdate();
        }
    }
}
