namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Kind of window covering, for how it is shown.
    /// </summary>
    public enum SOLNOTECCoverCat
    {
        blind,
        curtain
    }
}
