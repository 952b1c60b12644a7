namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// What a sensor's on state means: a contact closed, motion seen, water found; none is a plain
    /// on/off sensor.
    /// </summary>
    public enum SOLNOTECSensorKind
    {
        none,
        contactClosure,
        occupancy,
        water
    }
}
