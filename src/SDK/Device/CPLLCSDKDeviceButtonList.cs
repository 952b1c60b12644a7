/*
 * Shows a list-buttons device as a button list on its owner: newList makes the list (named after
 * the configured cover type), update puts the device's buttons in its slots, and a press from the
 * home is recorded on the owner and carried out by the device.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : ICPLLCDevice, IDisposable
    {
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;
        private readonly CPLLCSDKDeviceSettings settings;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this.owner = owner;
            this.device = device;
            settings = owner.Settings;
            _list = newList(item, number);
            _list.onPressed = pressed;
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getHost(), getConfig().coverType, 100, item, number);
        }

        protected ICPLLCOwner getHost() => owner;
        protected SOLNOTECBaseDevice getDevice() => device;
        protected CPLLCSDKDeviceSettings getConfig() => settings;

        public void establishProperties() => _list.establishProperties();
        public void establishActions() => _list.establishActions();

        public void Link()
        {
            _list.onConsole = onConsole;
            _list.onException = onException;
            update();
        }

        public void update()
        {
            onConsole?.Invoke("List: " + device.Name + " update " + string.Join(", ", device.buttons));
            _list.setItems(device.buttons);
        }

        private void pressed(int slot, string button)
        {
            onConsole?.Invoke("List: " + device.Name + " press " + slot + " " + button);
            device.commandArrived(owner);
            device.press(button);
        }

        public void Dispose() => _list.Dispose();
    }
}
