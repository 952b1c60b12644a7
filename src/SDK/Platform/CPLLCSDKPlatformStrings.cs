/*
 * Fixed texts of the blinds platform: its module name, the ids, labels and prompts of its setup
 * items, the errors shown on them, and its log lines. format001 is the link key that tells whether
 * the settings changed since the last link.
 */
namespace SOLNOTEC.SDK.Platform
{
    public static class CPLLCSDKPlatformStrings
    {
        public const string moduleName = "MotionBlinds";
        public const string linkIPAddress = "Bridge Link";
        public const string program = "Program";

        // Setup items
        public const string addToken = "Key";
        public const string desToken = "Bridge Key";
        public const string promptToken = "The 16-character key of the bridge";
        public const string addIP = "Bridge Addresses";
        public const string desIP = "Bridge Addresses";
        public const string promptIP = "IP addresses of the bridges, separated by commas; blank searches the network";
        public const string hsmPolling = "Polling Interval";
        public const string hsdPolling = "Seconds between polls of the bridges";
        // Error ids, as CPLLCIO's recorders name them
        public const string eonInvalidToken = "invalidToken";
        public const string eonInvalidIPAddress = "invalidIPAddress";
        public const string gacFormat038 = "No bridge answered";

        // Link key: {0} addresses, {1} key, {2} polling seconds
        public const string format001 = "{0}|{1}|{2}";

        // Log lines
        public const string createSteps = "Platform : createSteps";
        public const string hookEvents = "Platform : hookEvents";
        public const string handleDebug = "Platform : handleDebug";
        public const string dispose = "Platform : Dispose";
        public const string logLinker = "Platform : link";
        public const string logRefused = "Platform : link refused";
        public const string format002 = "{0} : login answered : {1}";
        public const string format003 = "{0} : link {1} : polling {2}";
        public const string format005 = "{0} : end of pass : no answer at start {1}";
        public const string gacFormat005 = "Platform : update ";
        public const string gacFormat030 = "Platform : add ";
        public const string gacFormat061 = " : ";

        // Exception areas
        public const string exCreate = "Platform";
        public const string exApply = "ApplyConfigurationItems";
        public const string gacFormat032 = "onAdd";
        public const string gacFormat033 = "handleUpdate";
        public const string gacFormat043 = "onLink";
        public const string gacFormat044 = "handleEnd";
    }
}
