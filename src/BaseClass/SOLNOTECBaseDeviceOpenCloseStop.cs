/*
 * A device driven open, closed and, when hasStop, stopped, with its travel times.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDeviceOpenCloseStop : SOLNOTECBaseDevice
    {
        public bool hasStop { get; set; }
        /// <summary>
        /// Travel time to open, in milliseconds.
        /// </summary>
        public long transitionOpen { get; set; }
        /// <summary>
        /// Travel time to close, in milliseconds.
        /// </summary>
        public long transitionClose { get; set; }
    }
}
