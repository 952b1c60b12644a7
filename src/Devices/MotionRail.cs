namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Which rail of a top-down bottom-up motor a blind drives; none is a whole motor. The names go
    /// into blind IDs, e.g. mac + "#rtop".
    /// </summary>
    public enum MotionRail
    {
        none,
        top,
        bottom
    }
}
