/*
 * Common part of the device pages that show a device's state as lines: the page (screen placement, PIN
 * entry, the device's controls and lines), the featured tile, the online state and a change event
 * pair that follows the device's on state. The host calls establishAttributes and
 * establishProperties first, Link once, and after each apply RetrieveAttributes, establishActions,
 * establishEvents and handleInitialization; update() redraws from the device. Nothing is drawn or
 * fired while the owner is in error, initializing or unlicensed.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDeviceLinesPage : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        protected readonly ICPLLCOwner owner;
        protected readonly CPLLCSDKDeviceSettings settings;
        private readonly SOLNOTECBaseDevice device;
        private readonly string extensionName;
        private readonly CPLLCSDKExtensionUIScreen screen;
        private readonly CPLLCSDKExtensionUIPinCode pinCode;
        private readonly CPLLCSDKExtensionUITextList lines;
        private CPLLCSDKExtensionUIToggleSwitch toggle;
        private SOLNOTECChangeEvent onOff;

        public Action<string> onConsole { get; set; }
        public Action<string, Exception> onException { get; set; }

        protected CPLLCSDKDeviceLinesPage(ICPLLCOwner owner, SOLNOTECBaseDevice device, string extensionName)
        {
            this.owner = owner;
            this.device = device;
            this.extensionName = extensionName;
            settings = owner.Settings;
            screen = new CPLLCSDKExtensionUIScreen(owner, device, settings, 10);
            pinCode = new CPLLCSDKExtensionUIPinCode(owner, device, settings, 20);
            lines = new CPLLCSDKExtensionUITextList(owner, extensionName + " Lines", 100, 20, false, false);
        }

        /// <summary>
        /// The page's lines while the device is available.
        /// </summary>
        protected abstract List<string> composeLines();
        protected abstract string tileText();
        /// <summary>
        /// Switches the device from the page's on/off toggle; null gives the page no toggle.
        /// </summary>
        protected virtual Action<bool> switchOn => null;
        protected virtual string stateText(bool on) => on ? "On" : "Off";
        /// <summary>
        /// Declares the page's own controls; they send through command.
        /// </summary>
        protected virtual void addProperties() {}
        protected virtual void showControls() {}
        protected virtual string controlsUI(int indent) => string.Empty;

        /// <summary>
        /// Runs a command from the home unless the PIN is locked, which shows the PIN page instead.
        /// </summary>
        protected void command(Action send)
        {
            if (pinCode.isLocked) { pinCode.showPage(); return; }
            device.commandArrived(owner);
            send();
        }

        /// <summary>
        /// A reading in the device's scale, shown in the user's to one decimal.
        /// </summary>
        protected string temperature(double value, bool deviceCelsius)
        {
            bool celsius = settings.isCelsius(deviceCelsius);
            return $"{Math.Round(CPLLCSDKExtensionBase.convertTemperature(value, deviceCelsius, celsius), 1)}{(celsius ? "C" : "F")}";
        }

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            onConsole?.Invoke($"{extensionName}.establishAttributes() for {device.Name}");
            owner.beginExtension();
            screen.establishAttributes();
            pinCode.establishAttributes();
            owner.endExtension(func);
        }

        public void establishProperties()
        {
            owner.Base.establishPropertiesUI();
            owner.Base.establishPropertiesMain();
            pinCode.establishProperties();
            lines.establishProperties();
            if (switchOn != null)
                toggle = new CPLLCSDKExtensionUIToggleSwitch(owner, extensionName, 30);
            addProperties();
        }

        public void RetrieveAttributes()
        {
            pinCode.retrieveAttributes();
            settings.hasPin = pinCode.hasPinCode;
            screen.retrieveAttributes();
            onOff?.Reset();
            update();
        }

        public void establishActions()
        {
            if (settings.hasActions)
                pinCode.establishActions();
        }

        public void establishEvents()
        {
            pinCode.establishEvents();
            SOLNOTECEvent.Remove(owner, extensionName + "On");
            SOLNOTECEvent.Remove(owner, extensionName + "Off");
            onOff = !settings.hasEvents ? null : SOLNOTECChangeEvent.create(owner, extensionName + "On", stateText(true),
                extensionName + "Off", stateText(false), onConsole, onException);
        }

        public void handleInitialization() => update();

        public void Link()
        {
            onConsole?.Invoke($"{extensionName}.Link() for {device.Name}");
            CPLLCSDKExtensionBase.linkPinCode(owner, pinCode, settings, device, onConsole, onException, extensionName);
            lines.onConsole = onConsole;
            lines.onException = onException;
            lines.Link(settings.isTesting);
            if (toggle != null)
            {
                toggle.onConsole = onConsole;
                toggle.onException += onException;
                toggle.onValueChanged += (on) => command(() => switchOn(on));
            }
            updateUIInitialize();
            updateUI();
        }

        public void updateUIInitialize()
        {
            using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)owner.Properties[CPLLCSDKDevice.ioUIHeader]).Value = settings.uiTitle;
                pinCode.initializeUI();
                lines.initializeUI();
            }
            CPLLCSDKExtensionBase.showUI(owner, CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, settings.hasClick, settings.hasTileOnly, settings.hasPin) +
                CPLLCSDKUIX.uiPageBegin(extensionName) + pinCode.createUI(15) + toggleUI(12) + controlsUI(12) + lines.createUI(12) +
                CPLLCSDKUIX.uiPageEnd() + CPLLCSDKUIX.uiFooter(string.Empty), true, onConsole);
            owner.isInitialized = true;
        }

        private string toggleUI(int indent) => (toggle == null) ? string.Empty : CPLLCSDKUIX.uiControlGroupBegin(indent) +
            CPLLCSDKUIX.uiBeginOfLine("ToggleSwitch", indent + 3) + CPLLCSDKUIX.uiId(extensionName + 30) + CPLLCSDKUIX.uiToggleValue(extensionName) +
            CPLLCSDKUIX.uiEndofLine(true) + CPLLCSDKUIX.uiControlGroupEnd(indent);

        private bool blocked => owner.Base._hasError || owner.initializing || !owner.isLicensed;

        public void updateUI()
        {
            if (blocked)
                return;
            if (!owner.isInitialized)
                updateUIInitialize();
            pinCode.updateUI(true, true);
            update();
        }

        public void update()
        {
            if (blocked)
                return;
            try
            {
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    ((SOLNOTECProperty<bool>)owner.Properties[CPLLCSDKDevice.ioLicensedState]).Value = device.isAvailable;
                    lines.setLines(device.isAvailable ? composeLines() : new List<string>());
                    toggle?.setValue(device.isOn);
                    showControls();
                }
                CPLLCSDKExtensionBase.showTile(owner, device.isOn ? settings.iconOpen : settings.iconClose, settings.uiTitle,
                    device.isAvailable ? tileText() : "No data", onConsole);
                if (device.isAvailable)
                    onOff?.Update(device.isOn);
            }
            catch (Exception ex) { onException?.Invoke($"{device.Name}.{extensionName}.update() has an exception!", ex); }
        }

        public virtual void Dispose()
        {
            screen.Dispose();
            pinCode.Dispose();
            lines.Dispose();
            toggle?.Dispose();
        }
    }
}
