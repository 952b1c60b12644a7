/*
 * A hub platform written as a caller writes one on CPLLCSDKPlatform: it registers the optional
 * items it asks for (native modes, power relays) under their ids, may use a serial line and the
 * HVAC overview, and hands its pairing, updates, alerts and serial calls to the tests. HubHost is
 * the host's side: the platform's and each child's configuration and the children it publishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Base;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.Events;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace MotionBlinds.Tests
{
    public class TestPlatform : CPLLCSDKPlatform
    {
        /// <summary>Ids of the platform's optional items (as the code names them) and its link step.</summary>
        public const string NativeShades = "972422217", NativeFans = "972422679", NativeSensors = "972421343", NativePower = "972421968",
            NativeSecurity = "972420378", PowerRelays = "972422243", SerialChannel = "972396412", LinkStep = "972411980";

        public readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();

        /// <summary>items: the optional item ids to register; a native-mode item is a false/true list.</summary>
        public TestPlatform(string dir, bool serial = false, bool hvacOverview = false, params string[] items)
            : base(new DriverControllerCreationArgs(dir), new DriverImplementationResources(new ConsoleComponentLogger(), new DriverInitLogger()),
                new SOLNOTECBaseDevice { ID = "hub", Name = "Test Hub", Manufacturer = "Example", URL = "https://example.com/hub" }, "TestHub", "testhub")
        {
            useHVACOverview = hvacOverview;
            beginPlatform(true);
            foreach (string id in items)
            {
                if (id == PowerRelays) io.addSaved<string>(id, string.Empty);
                else io.addList(id, id, id, "false", new[] { "false", "true" }, false);
            }
            if (serial) establishSerial();
            endPlatform();
        }

        /// <summary>The platform's item store (internal to the driver, so reached as the driver reaches it).</summary>
        public CPLLCIO io => (CPLLCIO)Reflect.get(this, "Integrator");

        /// <summary>Runs one of the platform's private or internal members, e.g. a debounce timer's target.</summary>
        public object invoke(string method, params object[] args) => Reflect.call(this, method, args);

        public void pair(SOLNOTECBaseDevice device, Func<CPLLCSDKPlatform, IPlatformExtension> make) => pairDevice(device, () => make(this));

        /// <summary>The other way a platform pairs: establish, then publish with onEnd.</summary>
        public void establish(SOLNOTECBaseDevice device, Func<CPLLCSDKPlatform, IPlatformExtension> make)
        {
            IPlatformExtension extension = make(this);
            establishPairedDevice(extension, device, extension.UxCategory);
            onEnd();
        }

        public IPlatformExtension child(SOLNOTECBaseDevice device) => pairedDevice(device);
        public void update(SOLNOTECBaseDevice device) => onUpdate(device);
        public void alertOn(SOLNOTECBaseDevice device, string name) => alert(device, name);
        public bool send(string payload) => sendSerial(payload);
        public bool overview => hvacOverview != null;

        /// <summary>Restarts the licence with a trial of the given seconds (0: unlicensed from now on).</summary>
        public void trial(int seconds)
        {
            PropertyInfo key = typeof(CPLLCSDKPlatform).GetProperty("PlatformKey", Reflect.cAny);
            ((LicenseKey)key.GetValue(this))?.Dispose();
            key.SetValue(this, new LicenseKey(typeof(CPLLCSDKPlatform).Assembly, seconds));
            establishLicense();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            base.ApplyConfigurationItems(action, stepId, values);
            if (isSerialStep(action, stepId)) setSerialChannel();
            return handleApplyConfigurationItemsReturn();
        }

        protected override void serialReceived(object sender, GenericEventArgs<string> e)
        {
            received.Enqueue(e?.Data);
            base.serialReceived(sender, e);
        }
    }

    /// <summary>The host's side of a TestPlatform: its configuration, its published children and theirs.</summary>
    public sealed class HubHost : IDisposable
    {
        public readonly string dir = Directory.CreateTempSubdirectory("hub").FullName;
        public TestPlatform platform { get; private set; }
        public readonly ConcurrentQueue<string> added = new ConcurrentQueue<string>(), removed = new ConcurrentQueue<string>();
        readonly Func<TestPlatform> make;

        public HubHost(bool serial = false, bool hvacOverview = false, params string[] items)
        {
            make = () => new TestPlatform(dir, serial, hvacOverview, items);
            restart();
        }

        /// <summary>Disposes the platform (if any) and starts a new one on the same data directory, as the host does on a restart.</summary>
        public void restart()
        {
            platform?.Dispose();
            platform = make();
            platform.SubControllersChanged += (s, e) =>
            {
                foreach (ConfigurableDriverEntity c in e.Added) added.Enqueue(c.ControllerId);
                foreach (string id in e.Removed) removed.Enqueue(id);
            };
        }

        /// <summary>Applies the platform's defaults, then id/value pairs on its link step.</summary>
        public ConfigurationItemErrors configure(params object[] idValue)
        {
            ConfigurationItemErrors errors = HostSide.defaults(platform.ConfigurationController);
            return idValue.Length == 0 ? errors : set(idValue);
        }

        public ConfigurationItemErrors set(params object[] idValue) => HostSide.apply(platform.ConfigurationController, TestPlatform.LinkStep, idValue);

        /// <summary>The published child of that id (null when none appears in time).</summary>
        public ConfigurableDriverEntity child(string id, int ms = 3000)
        {
            HostSide.until(() => platform.SubControllers.ContainsKey(id), ms);
            return platform.SubControllers.TryGetValue(id, out ConfigurableDriverEntity c) ? c : null;
        }

        /// <summary>Waits until the published child of that id is of type T (e.g. after a swap).</summary>
        public T child<T>(string id, int ms = 8000) where T : class
        {
            HostSide.until(() => platform.SubControllers.TryGetValue(id, out ConfigurableDriverEntity c) && c.Entity is T, ms);
            return platform.SubControllers.TryGetValue(id, out ConfigurableDriverEntity found) ? found.Entity as T : null;
        }

        /// <summary>Sets a child up as the host does (its defaults), then applies id/value pairs on its step.</summary>
        public ConfigurationItemErrors setup(ConfigurableDriverEntity child, string step = null, params object[] idValue)
        {
            ConfigurationItemErrors errors = HostSide.defaults(child.ConfigurationController);
            return idValue.Length == 0 ? errors : HostSide.apply(child.ConfigurationController, step, idValue);
        }

        public void Dispose()
        {
            platform.Dispose();
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
