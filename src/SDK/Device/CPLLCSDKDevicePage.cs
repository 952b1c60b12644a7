/*
 * Common part of the device pages, the devices a paired child shows as a page of the host's UI.
 * The child calls establishAttributes and establishProperties when it is built, Link when it is
 * paired, and after each accepted apply RetrieveAttributes, establishActions, establishEvents and
 * handleInitialization (applyPage). updateUIInitialize builds the page (header, PIN entry, the
 * device's controls) and shows it; update publishes the device's state to the tile and the page's
 * properties, but not while the owner is in error, initializing or unlicensed. Without hasUi there
 * is no page or PIN, only the device's own properties, actions and events. A page with lines shows
 * an on/off device (showOnOff), optionally with a "Power" switch the host sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDevicePage : CPLLCSDKDeviceBase, ICPLLCDevicePage
    {
        protected CPLLCSDKDevicePage(ICPLLCOwner owner, SOLNOTECBaseDevice device, string name, bool hasLines = false, Action<bool> switchOn = null) : base(owner, device, name)
        {
            if (settings.hasUi)
                pinCode = new CPLLCSDKExtensionUIPinCode(owner, device, settings, 20);
            if (hasLines)
                lines = control(new CPLLCSDKExtensionUITextList(owner, name + " Lines", 100, 20, false, false));
            if (switchOn != null)
                power = control(new CPLLCSDKExtensionUIToggleSwitch(owner, "Power"));
            this.switchOn = switchOn;
        }

        protected readonly CPLLCSDKExtensionUIPinCode pinCode;
        private readonly List<CPLLCSDKExtensionUI> controls = new List<CPLLCSDKExtensionUI>();
        private readonly CPLLCSDKExtensionUITextList lines;
        private readonly CPLLCSDKExtensionUIToggleSwitch power;
        private readonly Action<bool> switchOn;
        private SOLNOTECChangeEvent onOff;
        private SOLNOTECTimer autoTimer;

        public void setOutput(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
        }

        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke($"{name}.establishProperties() for {baseDevice.Name} - UI {settings.hasUi}");
                if (pinCode != null)
                {
                    owner.Base.establishPropertiesMain();
                    owner.Base.establishPropertiesUI();
                    pinCode.establishProperties();
                }
                else
                    owner.Properties["Is Online"] = new SOLNOTECProperty<bool>(owner, "Is Online");
                lines?.establishProperties();
                addProperties();
            }
            catch (Exception ex) { onException?.Invoke($"{baseDevice.Name}.{name}.establishProperties()", ex); }
        }

        protected virtual void addProperties() { }
        protected virtual void addActions() { }
        protected virtual void addEvents() { }
        protected virtual void linkControls() { }
        /// <summary>
        /// Sets the controls from the settings the last apply left, before the page is built.
        /// </summary>
        protected virtual void initializeUI() { }
        protected virtual string controlsUI(int indent) { return string.Empty; }

        #region ICPLLCDeviceExtension
        /// <summary>
        /// Reads navigation, tile, auto (and its delay, "Units") and feedback settings, and the PIN.
        /// </summary>
        public virtual void RetrieveAttributes()
        {
            onConsole?.Invoke($"{name}.RetrieveAttributes() for {baseDevice.Name}");
            owner.Base.initializeUISettings();
            settings.units = owner.Integrator.getLong("Units");
            owner.Base.initializeFeedbackOnly();
            pinCode?.retrieveAttributes();
            settings.hasPin = pinCode?.hasPinCode == true;
        }

        public void establishActions()
        {
            pinCode?.establishActions();
            if (settings.hasActions) addActions();
        }

        public void establishEvents()
        {
            pinCode?.establishEvents();
            onOff = ((lines == null) || !settings.hasEvents) ? null : changeEvent(name + "On", stateText(true), name + "Off", stateText(false));
            if (settings.hasEvents) addEvents();
        }

        public virtual void handleInitialization()
        {
            update();
        }
        #endregion

        public void Link()
        {
            try
            {
                onConsole?.Invoke($"{name}.Link() for {baseDevice.Name} - {settings.isTesting}");
                if (pinCode != null)
                {
                    CPLLCSDKExtensionBase.linkPinCode(owner, pinCode, settings, baseDevice, onConsoleMain, onException, name);
                    // After an unlock the device's own page replaces the PIN page.
                    pinCode.onPinUnLocked += showPage;
                }
                if (lines != null)
                {
                    lines.onConsole = onConsoleMain;
                    lines.Link(settings.isTesting);
                }
                if (power != null) linkValue(power, "Power", switchOn);
                linkControls();
                updateUIInitialize();
                updateUI();
            }
            catch (Exception ex) { onException?.Invoke($"{baseDevice.Name}.{name}.Link()", ex); }
        }

        public void updateUIInitialize()
        {
            onConsole?.Invoke($"{name}.updateUIInitialize() for {baseDevice.Name} - {settings.uiTitle}");
            if ((pinCode != null) && owner.Properties.ContainsKey("UI Device Page"))
            {
                lock (mLock)
                {
                    using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                    {
                        pinCode.initializeUI();
                        lines?.initializeUI();
                        initializeUI();
                    }
                    showPage();
                }
            }
            owner.isInitialized = true;
        }

        public void updateUI()
        {
            try
            {
                if (owner.Base.doNotUpdate()) return;
                if (!owner.isInitialized) updateUIInitialize();
                if (pinCode != null)
                    using (owner.Base.PropertyChangeTracker.StartBatchedUpdate()) { pinCode.updateUI(true, true); }
                update();
            }
            catch (Exception ex) { onException?.Invoke($"{baseDevice.Name}.{name}.updateUI()", ex); }
        }

        public void update()
        {
            onConsole?.Invoke($"{name}.update() for {baseDevice.Name} - available {baseDevice.isAvailable}");
            if (owner.Base.doNotUpdate()) return;
            publish();
        }

        private void showPage()
        {
            string page = CPLLCSDKUIX.uiHeader(settings.hasHome, settings.hasRoom, settings.hasClick && !settings.eatClick, settings.hasTileOnly, settings.hasPin)
                + CPLLCSDKUIX.uiPageBegin(name, true)
                + pinCode.createUI(12)
                + ((power == null) ? string.Empty : CPLLCSDKUIX.uiControlGroupBegin(12) + lineUI("ToggleSwitch", "Power", CPLLCSDKUIX.uiToggleValue("Power"), 15) + CPLLCSDKUIX.uiControlGroupEnd(12))
                + controlsUI(12)
                + (lines?.createUI(12) ?? string.Empty)
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter(string.Empty);
            CPLLCSDKExtensionBase.showUI(owner, page, true, onConsole);
        }

        /// <summary>
        /// The device's state on its tile and in "Device State"; nothing without a page.
        /// </summary>
        protected void show(string icon, string text)
        {
            if (pinCode == null) return;
            ((SOLNOTECProperty<string>)owner.Properties["Device State"]).Value = text;
            CPLLCSDKExtensionBase.showTile(owner, icon, settings.uiTitle, text, onConsole);
        }

        #region On/off
        /// <summary>
        /// The words of an on/off device's state: the first of its lines and its events' titles.
        /// </summary>
        protected virtual string stateText(bool on) { return on ? "On" : "Off"; }

        /// <summary>
        /// An on/off device: its switch, its state and readings as lines, its state and detail (if
        /// any) as tile text with the open icon while on; while unavailable no lines and "No data".
        /// While available, "{name}On" and "{name}Off" fire when it turns on or off.
        /// </summary>
        protected void showOnOff(string detail, IEnumerable<string> readings)
        {
            bool on = baseDevice.isOn, available = baseDevice.isAvailable;
            power?.setValue(on);
            lines?.setLines(available ? new[] { stateText(on) }.Concat(readings).ToList() : new List<string>());
            show(on ? settings.iconOpen : settings.iconClose, !available ? "No data" : (detail == null) ? stateText(on) : $"{stateText(on)}, {detail}");
            if (available) onOff?.Update(on);
        }

        /// <summary>
        /// A temperature in the device's scale, in the user's to one decimal, e.g. "21.5C".
        /// </summary>
        protected string temperature(double value, bool deviceCelsius)
        {
            bool celsius = settings.isCelsius(deviceCelsius);
            return $"{Math.Round(CPLLCSDKExtensionBase.convertTemperature(value, deviceCelsius, celsius), 1)}{(celsius ? "C" : "F")}";
        }
        #endregion

        #region Controls
        /// <summary>
        /// A page button (and the host command of its id), only with a page and when active.
        /// </summary>
        protected CPLLCSDKExtensionUIButton button(CPLLCSDKUIXButton value, string id)
        {
            if ((pinCode == null) || !value.active) return null;
            value.id = id;
            return control(new CPLLCSDKExtensionUIButton(owner, value));
        }

        protected T control<T>(T ui) where T : CPLLCSDKExtensionUI
        {
            lock (mLock) { controls.Add(ui); }
            return ui;
        }

        /// <summary>
        /// Brings a button's icon and texts up to date with the settings.
        /// </summary>
        protected static void refreshButton(CPLLCSDKExtensionUIButton button, CPLLCSDKUIXButton value)
        {
            if (button == null) return;
            button.Value.icon = value.icon;
            button.Value.text = value.text;
            button.Value.uiText = value.uiText;
            button.Value.uiFeedback = value.uiFeedback;
        }

        protected void linkButton(CPLLCSDKExtensionUIButton button, Action send)
        {
            if (button == null) return;
            CPLLCSDKExtensionBase.linkButton(owner, settings, baseDevice, button, pinCode, () => command(button.Value.id, send), onConsoleMain, onException, name);
        }

        /// <summary>
        /// A switch or slider the host sets: while the PIN is locked it shows the PIN page instead,
        /// and afterwards the device's own value is shown again.
        /// </summary>
        protected void linkValue<T>(CPLLCSDKExtensionUIToggleSlider<T> ui, string id, Action<T> work)
        {
            ui.onConsole = onConsoleMain;
            ui.onException += onException;
            ui.onValueChanged += (v) =>
            {
                try
                {
                    if (pinCode?.isLocked == true) pinCode.showPage();
                    else command(id, () => work(v));
                }
                finally { update(); }
            };
        }

        protected static string buttonUI(CPLLCSDKExtensionUIButton button, int indent)
        {
            if (button == null) return string.Empty;
            CPLLCSDKUIXButton b = button.Value;
            return CPLLCSDKUIX.uiBeginOfLine("Button", indent) + CPLLCSDKUIX.uiId(b.id)
                + CPLLCSDKUIX.uiAttribute(CPLLCSDKExtensionStrings.guixFormat014, b.icon)
                + CPLLCSDKUIX.uiAttribute(CPLLCSDKExtensionStrings.guixFormat007, string.IsNullOrEmpty(b.uiText) ? CPLLCSDKUIX.fixedName(b.text) : CPLLCSDKUIX.translate(b.uiText))
                + CPLLCSDKUIX.uiButtonAction(b.id) + CPLLCSDKUIX.uiEndofLine(true);
        }

        /// <summary>
        /// One line of the page: element with its id and a bound attribute, e.g. a label bound to
        /// "Device State".
        /// </summary>
        protected static string lineUI(string element, string id, string bound, int indent)
        {
            return CPLLCSDKUIX.uiBeginOfLine(element, indent) + CPLLCSDKUIX.uiId(id) + bound + CPLLCSDKUIX.uiEndofLine(true);
        }

        protected static string buttonsUI(int indent, params CPLLCSDKExtensionUIButton[] buttons)
        {
            string lines = string.Empty;
            foreach (CPLLCSDKExtensionUIButton b in buttons) lines += buttonUI(b, indent + 3);
            return lines.Length == 0 ? lines : CPLLCSDKUIX.uiButtonGroupBegin(indent) + lines + CPLLCSDKUIX.uiButtonGroupEnd(indent);
        }
        #endregion

        #region Auto
        /// <summary>
        /// With "Use Auto" on and a delay in "Units" (seconds), runs close once after the delay.
        /// </summary>
        protected void armAuto(Action close)
        {
            lock (mLock)
            {
                cancelAuto();
                if (!settings.hasAuto || (settings.units <= 0)) return;
                autoTimer = new SOLNOTECTimer(() => command("auto", close), settings.units, false, false) { onException = onException };
            }
        }

        protected void cancelAuto()
        {
            lock (mLock)
            {
                autoTimer?.Dispose();
                autoTimer = null;
            }
        }
        #endregion

        public override void Dispose()
        {
            cancelAuto();
            List<CPLLCSDKExtensionUI> c;
            lock (mLock) { c = new List<CPLLCSDKExtensionUI>(controls); controls.Clear(); }
            foreach (CPLLCSDKExtensionUI ui in c) ui.Dispose();
            pinCode?.Dispose();
            base.Dispose();
        }
    }
}
