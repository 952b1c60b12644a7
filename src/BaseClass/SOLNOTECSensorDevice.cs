/*
 * A sensor: isOn is its tripped state (what it means depends on the sensor's kind), and readings
 * holds whatever else it measures as shown text by name, e.g. "Battery" "80%".
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECSensorDevice : SOLNOTECBaseDevice
    {
        public Dictionary<string, string> readings { get; set; } = new Dictionary<string, string>();
    }
}
