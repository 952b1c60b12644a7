/*
 * A light: on/off and, where the device has them, a dim level, a colour and a colour temperature.
 * The commands are the driver's: a hub's subclass sends them to the light and reports the new state.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECLightDevice : SOLNOTECBaseDevice
    {
        public bool isDimmable { get; set; }
        public bool isColor { get; set; }
        public bool isCCT { get; set; }
        /// <summary>
        /// 0 to 1.
        /// </summary>
        public double level { get; set; }
        /// <summary>
        /// "#RRGGBB".
        /// </summary>
        public string color { get; set; } = string.Empty;
        /// <summary>
        /// Kelvin.
        /// </summary>
        public long colorTemperature { get; set; }

        public virtual void setOn(bool on) {}
        /// <param name="value">0 to 1.</param>
        public virtual void setLevel(double value) {}
        public virtual void setColor(string rgb) {}
        public virtual void setColorTemperature(long kelvin) {}
    }
}
