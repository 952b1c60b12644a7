/*
 * Common part of the device models and pages: the owner and device they work through, logging,
 * the setup declared between beginExtension and endExtension, and the properties, host commands
 * and events they declare on the owner, which Dispose withdraws again. A host command runs only
 * while licensed and records that the home was heard from; publish sends the device's state and
 * online flag to the host in one batch.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public abstract class CPLLCSDKDeviceBase : IDisposable
    {
        protected CPLLCSDKDeviceBase(ICPLLCOwner owner, SOLNOTECBaseDevice device, string name)
        {
            this.owner = owner;
            this.baseDevice = device;
            this.name = name;
            settings = owner.Settings;
        }

        /// <summary>
        /// Yields the logger only while the owner is testing; controls and events get onConsoleMain.
        /// </summary>
        public Action<string> onConsole
        {
            get { return (owner?.isTesting ?? true) ? onConsoleMain : null; }
            set { onConsoleMain = value; }
        }
        public Action<string, Exception> onException;
        /// <summary>
        /// Adds the caller's own items to the setup, just before the configuration controller is made.
        /// </summary>
        public Action addAttributes;

        protected readonly ICPLLCOwner owner;
        protected readonly SOLNOTECBaseDevice baseDevice;
        protected readonly CPLLCSDKDeviceSettings settings;
        protected readonly string name;
        protected readonly object mLock = new object();
        protected Action<string> onConsoleMain;
        /// <summary>
        /// Cleared by a native model's licenseStateChanged(false); the owner's isLicensed counts too.
        /// </summary>
        protected bool licensed = true;

        private readonly List<string> properties = new List<string>();
        private readonly List<string> actions = new List<string>();
        private readonly List<string> events = new List<string>();

        protected bool isLicensed { get { return licensed && owner.isLicensed; } }

        /// <summary>
        /// The owner's setup: a "Device" step with the standard items its settings ask for, the
        /// device's own items, then the configuration controller, which applies through func.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"{name}.establishAttributes() for {baseDevice.Name}");
                owner.beginExtension(true);
                owner.Base.standardPromptsExtension();
                addItems();
                addAttributes?.Invoke();
                owner.endExtension(func);
                established();
            }
            catch (Exception ex) { onException?.Invoke($"{baseDevice.Name}.{name}.establishAttributes()", ex); }
        }

        protected virtual void addItems() { }
        /// <summary>
        /// Runs once the setup is declared; a native model declares its properties and commands here.
        /// </summary>
        protected virtual void established() { }
        /// <summary>
        /// Sets the published values from the device; runs inside publish's batch and lock.
        /// </summary>
        protected abstract void refresh();

        protected void publish()
        {
            lock (mLock)
            {
                try
                {
                    using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                    {
                        CPLLCSDKExtensionBase.setOnline(owner, baseDevice, isLicensed, onConsole, name);
                        refresh();
                    }
                }
                catch (Exception ex) { onException?.Invoke($"{baseDevice.Name}.{name}.publish()", ex); }
            }
        }

        /// <summary>
        /// A native model's licence: unlicensed it shows itself offline and refuses commands.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke($"{name}.licenseStateChanged() for {baseDevice.Name} - {state}");
            licensed = state;
            publish();
        }

        protected SOLNOTECProperty<T> property<T>(string id)
        {
            SOLNOTECProperty<T> p = new SOLNOTECProperty<T>(owner, id);
            owner.Properties[id] = p;
            remember(properties, id);
            return p;
        }

        /// <summary>
        /// A host command, kept in the owner's Actions, that works the device with the host's
        /// arguments.
        /// </summary>
        protected void action(string id, string title, Action<IDictionary<string, DriverEntityValue>> work)
        {
            SOLNOTECAction.Create(owner, id, title).onExecuted = (i, args) => command(id, () => work(args));
            remember(actions, id);
        }

        /// <summary>
        /// Unlicensed, the command is refused with "License Expired" (the host sees it fail).
        /// </summary>
        protected void command(string what, Action work)
        {
            onConsole?.Invoke($"{name}.command() for {baseDevice.Name} - {what}, licensed {isLicensed}");
            if (!isLicensed) { throw new InvalidOperationException("License Expired"); }
            baseDevice.commandArrived(owner);
            work();
        }

        protected SOLNOTECEvent trigger(string id, string title)
        {
            remember(events, id);
            return new SOLNOTECEvent(owner, id, title, true) { onConsole = onConsoleMain, onException = onException };
        }

        /// <summary>
        /// A pair of events: id fires when a condition turns true, falseId when it turns false.
        /// </summary>
        protected SOLNOTECChangeEvent changeEvent(string id, string title, string falseId, string falseTitle)
        {
            remember(events, id);
            remember(events, falseId);
            return SOLNOTECChangeEvent.create(owner, id, title, falseId, falseTitle, onConsoleMain, onException);
        }

        protected void forget(string id)
        {
            lock (mLock) { events.Remove(id); }
            SOLNOTECEvent.Remove(owner, id);
        }

        /// <summary>
        /// A host argument as a fraction, from percent: "position" 40 gives 0.4, clamped to 0..1.
        /// </summary>
        protected static double fraction(IDictionary<string, DriverEntityValue> args, string key)
        {
            return fraction(argument(args, key).AsDouble());
        }

        /// <summary>
        /// Percent as a fraction clamped to 0..1: 40 gives 0.4.
        /// </summary>
        protected static double fraction(double percent)
        {
            return Math.Min(Math.Max(percent, 0), 100) / 100.0;
        }

        protected static DriverEntityValue argument(IDictionary<string, DriverEntityValue> args, string key)
        {
            DriverEntityValue v;
            if ((args == null) || !args.TryGetValue(key, out v)) { throw new ArgumentException($"argument \"{key}\" missing"); }
            return v;
        }

        /// <summary>
        /// A fraction as whole percent: 0.456 gives 46.
        /// </summary>
        protected static long percent(double value)
        {
            return (long)Math.Round(Math.Min(Math.Max(value, 0), 1) * 100);
        }

        public virtual void Dispose()
        {
            List<string> p, a, e;
            lock (mLock)
            {
                p = new List<string>(properties); a = new List<string>(actions); e = new List<string>(events);
                properties.Clear(); actions.Clear(); events.Clear();
            }
            CPLLCSDKExtensionUI.withdraw(owner, p, a, e);
        }

        private void remember(List<string> list, string id)
        {
            lock (mLock) { if (!list.Contains(id)) { list.Add(id); } }
        }
    }
}
