/*
 * One entity for many relays: each slot (by index) holds a relay and a name, and gets a switch
 * "Relay {index}" the host sets to switch that relay and a name property "Relay {index} Name". A
 * slot's name is the one set for it, else its relay's name, else the settings' eventItem and the
 * index. With events each slot gets "Relay {index} On" and "Relay {index} Off", named after it;
 * refreshNames publishes changed names and renames those events.
 */
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListRelays : CPLLCSDKDevicePage
    {
        public CPLLCSDKDeviceListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device) : base(owner, device, "ListRelays")
        {
        }

        private sealed class Slot
        {
            public SOLNOTECRelayDevice relay;
            public string name;
            public CPLLCSDKExtensionUIToggleSwitch toggle;
            public SOLNOTECProperty<string> label;
            public SOLNOTECEvent on, off;
            public bool? shown;
        }

        private readonly SortedDictionary<int, Slot> slots = new SortedDictionary<int, Slot>();

        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            onConsole?.Invoke($"{name}.setRelay() for {baseDevice.Name} - {index} {relay?.Name}");
            lock (mLock)
            {
                Slot s = slot(index);
                s.relay = relay;
                s.shown = null;
                if (s.toggle == null)
                {
                    s.toggle = control(new CPLLCSDKExtensionUIToggleSwitch(owner, $"Relay {index}"));
                    linkValue(s.toggle, $"Relay {index}", (v) => s.relay?.setOn(v));
                    s.label = property<string>($"Relay {index} Name");
                }
                // The page is built again with the slot on its next update.
                owner.isInitialized = false;
            }
            updateUI();
        }

        /// <summary>
        /// True when the slot's name changed; refreshNames then shows it.
        /// </summary>
        public bool setDeviceName(int index, string name)
        {
            lock (mLock)
            {
                Slot s = slot(index);
                if (s.name == name) return false;
                s.name = name;
                return true;
            }
        }

        public void refreshNames()
        {
            lock (mLock)
            {
                if (settings.hasEvents) addEvents();
            }
            update();
        }

        private Slot slot(int index)
        {
            Slot s;
            if (!slots.TryGetValue(index, out s)) slots[index] = s = new Slot();
            return s;
        }

        private string title(int index, Slot s)
        {
            return s.name ?? s.relay?.Name ?? $"{settings.eventItem} {index}".Trim();
        }

        protected override void addEvents()
        {
            lock (mLock)
            {
                foreach (KeyValuePair<int, Slot> s in slots)
                {
                    s.Value.on = trigger($"Relay {s.Key} On", $"{title(s.Key, s.Value)} On");
                    s.Value.off = trigger($"Relay {s.Key} Off", $"{title(s.Key, s.Value)} Off");
                }
            }
        }

        protected override string controlsUI(int indent)
        {
            string lines = string.Empty;
            lock (mLock)
            {
                foreach (int i in slots.Where(s => s.Value.relay != null).Select(s => s.Key))
                    lines += lineUI("ToggleSwitch", $"Relay{i}", CPLLCSDKUIX.uiLabel($"Relay {i} Name") + CPLLCSDKUIX.uiToggleValue($"Relay {i}"), indent + 3);
            }
            return CPLLCSDKUIX.uiControlGroupBegin(indent) + lines + CPLLCSDKUIX.uiControlGroupEnd(indent);
        }

        protected override void refresh()
        {
            int on = 0, count = 0;
            foreach (KeyValuePair<int, Slot> e in slots)
            {
                Slot s = e.Value;
                if (s.label != null) s.label.Value = title(e.Key, s);
                if (s.relay == null) continue;
                count++;
                if (s.relay.isOn) on++;
                s.toggle.setValue(s.relay.isOn);
                if (s.shown.HasValue && (s.shown != s.relay.isOn)) (s.relay.isOn ? s.on : s.off)?.Trigger();
                s.shown = s.relay.isOn;
            }
            show(settings.iconClose, $"{on} of {count} on");
        }
    }
}
