namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A setpoint and the range it may take: min to max in steps of step (0: no step of its own).
    /// </summary>
    public class SOLNOTECRange
    {
        public double min { get; set; }
        public double max { get; set; }
        public double step { get; set; }
        public double value { get; set; }
    }
}
