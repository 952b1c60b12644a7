namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The range of a device's own position values, e.g. 0 to 100.
    /// </summary>
    public class SOLNOTECScale
    {
        public double deviceMin { get; set; } = 0.0;
        public double deviceMax { get; set; } = 100.0;
    }
}
