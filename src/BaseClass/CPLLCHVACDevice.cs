/*
 * A heating and cooling device: its readings and setpoints in its own scale (isCentigrade), the
 * modes it offers and the one it is in, and the commands a hub driver's subclass carries out.
 * Setpoint ranges start empty, so a device that reports no range still has one to read.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public abstract class CPLLCHVACDevice : SOLNOTECBaseDevice
    {
        public bool isCentigrade { get; set; }
        public bool hasThermostat { get; set; }
        public bool hasSync { get; set; }
        public bool hasCurrentTemp { get; set; }
        public bool hasHumidity { get; set; }
        public bool hasSlab { get; set; }
        public bool hasSlabSwitch { get; set; }
        public bool hasFloorTemp { get; set; }
        /// <summary>
        /// One setpoint (heat) serves every mode.
        /// </summary>
        public bool useSingleSetPoint { get; set; }

        public double currentTemp { get; set; }
        public double floorTemp { get; set; }
        public double humidity { get; set; }
        public bool slabOn { get; set; }
        public int fanSpeed { get; set; }

        public SOLNOTECRange heat { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange cool { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange auto { get; set; } = new SOLNOTECRange();
        public SOLNOTECRange slab { get; set; } = new SOLNOTECRange();

        public List<string> modes { get; set; } = new List<string>();
        public List<string> fanModes { get; set; } = new List<string>();
        public List<string> swingModes { get; set; } = new List<string>();
        public List<string> smartModes { get; set; } = new List<string>();
        public string currentMode { get; set; }
        public string currentFanMode { get; set; }
        public string currentSwing { get; set; }
        public string currentSmart { get; set; }

        protected CPLLCHVACDevice() {}

        public abstract void sendModeCommand(string mode);
        public abstract void sendFanCommand(string command);
        public abstract void sendSwingCommand(string command);
        public abstract void sendSmartCommand(string command);
        /// <param name="temp">In the device's scale, within heat's range.</param>
        public abstract void setHeatTemp(double temp);
        public abstract void setCoolTemp(double temp);
        public abstract void setAutoTemp(double temp);
        public abstract void setSlabTemp(double temp);
        public abstract void setSlabOn(bool on);
        public abstract void setFanSpeed(int speed);
        /// <summary>
        /// Asks the device for its whole state again.
        /// </summary>
        public abstract void sync();
    }
}
