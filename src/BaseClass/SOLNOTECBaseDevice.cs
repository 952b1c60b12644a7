/*
 * Root of every device the framework pairs: identity and nameplate, availability and on state,
 * logging callbacks, and the polling a device may ask for. A new device counts as available until
 * its driver says otherwise.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public string ID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Network address of the device or of the hub it is reached through.
        /// </summary>
        public string Address { get; set; }
        public string MAC { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string SerialNumber { get; set; }
        public string URL { get; set; }
        public bool isAvailable { get; set; } = true;
        public bool isInitialized { get; set; }
        public bool isOn { get; set; }

        /// <summary>
        /// A device that sets this gets pollingUpdate called every polling interval, clamped by
        /// the framework to pollingMin..pollingMax seconds.
        /// </summary>
        public bool hasPolling { get; protected set; }
        public int pollingMin { get; protected set; } = 1;
        public int pollingMax { get; protected set; } = 3600;

        public SOLNOTECBaseDevice() {}

        /// <summary>
        /// Asks the device for fresh state; a device with hasPolling overrides it.
        /// </summary>
        public virtual void pollingUpdate() {}

        /// <summary>
        /// Records on the owner that a command for this device arrived from the home, so the owner
        /// stops re-announcing itself online (see CPLLCSDKExtensionBase.resendOnline).
        /// </summary>
        public void commandArrived(SOLNOTEC.SDK.ICPLLCOwner owner) { owner?.commandArrived(); }
    }
}
