namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Owner property and setup item ids the device pages share.
    /// </summary>
    public static class CPLLCSDKDevice
    {
        /// <summary>
        /// Whether the device is licensed and available: the owner's "Is Online".
        /// </summary>
        public const string ioLicensedState = "Is Online";
        public const string ioTempScale = CPLLCIO.ioTempScale;
        /// <summary>
        /// The page's title, shown on its tile.
        /// </summary>
        public const string ioUIHeader = "Tile Title";
    }
}
