/*
 * A snow-melt system: isOn while it heats, the slab temperature in the device's own scale, and
 * the switch a hub driver's subclass carries out.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECSnowMeltDevice : SOLNOTECBaseDevice
    {
        public bool isCelsius { get; set; }
        public double slabTemperature { get; set; }

        public abstract void setOn(bool on);
    }
}
