/*
 * Builds the button list as an interlock list, using the host, the configured cover type and the
 * given item and count. Current and setMode reach that list by casting _list, so if it is some
 * other kind, Current gives an empty string and setMode does nothing. Creation and mode changes
 * are logged through onConsole when a handler is set.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Interlock List Implementation
    /// </summary>
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format("new {0} List: {1} {2}", getDevice().Name, item, number));
            return new CPLLCSDKExtensionUIListInterlock(getHost(), getConfig().coverType, 100, item, number);
        }


        /// <summary>
        /// Current active Item
        /// </summary>
        public string Current
        {
            get
            {
                return ((_list as Extension.CPLLCSDKExtensionUIListInterlock)?.Current) ?? string.Empty;
            }
        }

        /// <summary>
        /// Set interlock mode
        /// </summary>
        /// <param name="mode"></param>
        public void setMode(string mode)
        {
            // This is logged even when _list is not an interlock list and the mode is left
            // unchanged.
            onConsole?.Invoke("List: " + getDevice().Name + " set mode " + mode);
            (_list as Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
