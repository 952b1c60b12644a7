/*
 * The page of a relay (an outlet, a switch, a presence input): the settings' close button toggles
 * the relay and its open button turns it off, each shown only when active; the feedback texts
 * show on (closed) and off on the tile. With actions the host also gets "On", "Off" and "Toggle",
 * with events "TurnedOn" and "TurnedOff" plus one event per name the device reports
 * (deviceEvent). With "Use Auto" a relay turned on turns off again after the delay.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevicePage, IDisposable
    {
        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device) : base(owner, device, "Relay")
        {
            this.device = device;
            toggle = button(CPLLCSDKUIX.closeButton(settings), "Toggle");
            off = button(CPLLCSDKUIX.openButton(settings), "Off");
        }

        private readonly SOLNOTECRelayDevice device;
        private readonly CPLLCSDKExtensionUIButton toggle, off;
        private readonly Dictionary<string, SOLNOTECEvent> named = new Dictionary<string, SOLNOTECEvent>(StringComparer.OrdinalIgnoreCase);
        private SOLNOTECProperty<bool> isOn;
        private SOLNOTECEvent turnedOn, turnedOff;
        private bool? shown;

        /// <summary>
        /// Fires the event declared for a name the device reported; false when there is none.
        /// </summary>
        public bool deviceEvent(string name)
        {
            SOLNOTECEvent e;
            lock (mLock) { if (!named.TryGetValue(name ?? string.Empty, out e)) return false; }
            e.Trigger();
            return true;
        }

        protected override void addProperties()
        {
            isOn = property<bool>("Is On");
        }

        protected override void addActions()
        {
            action("On", "Turn On", (a) => switchTo(true));
            if (off == null) action("Off", "Turn Off", (a) => switchTo(false));
            if (toggle == null) action("Toggle", "Toggle", (a) => switchTo(!device.isOn));
        }

        protected override void addEvents()
        {
            turnedOn = trigger("TurnedOn", "Turned On");
            turnedOff = trigger("TurnedOff", "Turned Off");
            lock (mLock)
            {
                foreach (SOLNOTECEvent e in named.Values) forget(e.ID);
                named.Clear();
                foreach (string n in device.deviceEvents) named[n] = trigger(SOLNOTECEvent.id("Event_", n), n);
            }
        }

        protected override void linkControls()
        {
            linkButton(toggle, () => switchTo(!device.isOn));
            linkButton(off, () => switchTo(false));
        }

        protected override void initializeUI()
        {
            refreshButton(toggle, CPLLCSDKUIX.closeButton(settings));
            refreshButton(off, CPLLCSDKUIX.openButton(settings));
        }

        protected override string controlsUI(int indent)
        {
            return CPLLCSDKUIX.uiControlGroupBegin(indent)
                + lineUI("Label", "State", CPLLCSDKUIX.uiLabel("Device State"), indent + 3)
                + buttonsUI(indent + 3, toggle, off)
                + CPLLCSDKUIX.uiControlGroupEnd(indent);
        }

        private void switchTo(bool on)
        {
            device.setOn(on);
            if (on) armAuto(() => switchTo(false));
            else cancelAuto();
            update();
        }

        protected override void refresh()
        {
            bool on = device.isOn;
            isOn.Value = on;
            show(on ? settings.iconClose : settings.iconOpen, on ? settings.uiCloseFeedback : settings.uiOpenFeedback);
            if (shown.HasValue && (shown != on)) (on ? turnedOn : turnedOff)?.Trigger();
            shown = on;
        }
    }
}
