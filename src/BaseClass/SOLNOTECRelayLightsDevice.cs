/*
 * A device with lights behind it, such as a fan with a light kit or a relay board: each light is a
 * SOLNOTECSubLight, switched or, when it has a level, dimmed. Changing a light asks the device to
 * do it through setLight, which the driver's subclass implements for its hardware, and gives back
 * the light's new state as (light id, text) for the owner to show.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayLightsDevice : SOLNOTECBaseDevice
    {
        /// <summary>
        /// Sends the light's state (isOn and, when it has one, level) to the hardware.
        /// </summary>
        public virtual void setLight(SOLNOTECSubLight light) {}
    }

    public class SOLNOTECSubLight
    {
        readonly SOLNOTECRelayLightsDevice _device;

        public SOLNOTECSubLight(SOLNOTECRelayLightsDevice device, string id, bool hasLevel)
        {
            _device = device;
            this.id = id;
            this.hasLevel = hasLevel;
        }

        public string id { get; }
        public bool hasLevel { get; }
        /// <summary>
        /// Whether the device has this light fitted; an absent light is not offered.
        /// </summary>
        public bool isPresent { get; set; } = true;
        public bool isOn { get; set; }
        /// <summary>
        /// 0 to 1.
        /// </summary>
        public double level { get; set; }

        /// <summary>
        /// Level in percent, 0 to 100; above 0 turns the light on.
        /// </summary>
        public KeyValuePair<string, string> setLevel(long percent)
        {
            level = Math.Min(Math.Max(percent, 0), 100) / 100.0;
            isOn = level > 0;
            _device.setLight(this);
            return state();
        }

        /// <summary>
        /// Turning a dimmed light on that has no level brings it to full.
        /// </summary>
        public KeyValuePair<string, string> setState(bool on)
        {
            isOn = on;
            if (on && hasLevel && level <= 0) { level = 1; }
            _device.setLight(this);
            return state();
        }

        KeyValuePair<string, string> state()
        {
            return new KeyValuePair<string, string>(id, !isOn ? "Off" : hasLevel ? $"{Math.Round(level * 100)}%" : "On");
        }
    }
}
