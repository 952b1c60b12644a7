namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Travel state of a tri-state device. stopped is part way; opened and closed are the ends.
    /// </summary>
    public enum SOLNOTECMoveState
    {
        stopped,
        opening,
        closing,
        moving,
        opened,
        closed
    }
}
