/*
 * A digital shower: isOn while water runs, the water temperature and the setpoint with its range,
 * both in the device's own scale, and the commands a hub driver's subclass carries out.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECShowerDevice : SOLNOTECBaseDevice
    {
        public bool isCelsius { get; set; }
        public double temperature { get; set; }
        public SOLNOTECRange setpoint { get; set; } = new SOLNOTECRange();

        public abstract void setOn(bool on);
        /// <param name="temp">In the device's scale, within setpoint's range.</param>
        public abstract void setTemperature(double temp);
    }
}
