/*
 * The host's part for extension tests: a gate device and an extension driver for it, written as a
 * hub's driver would write one on CPLLCSDKExtensionBase, and the host side that applies its
 * configuration and records what it publishes. HostSide and Reflect also hold the helpers every
 * test shares: waiting, command arguments, reaching private members.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Base;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;

namespace MotionBlinds.Tests
{
    /// <summary>
    /// A gate device with polling on that counts its polls.
    /// </summary>
    public class Gate : SOLNOTECBaseDeviceOpenCloseStop
    {
        /// <summary>
        /// Raised with Interlocked because HostSide.until reads it on the test thread while polls
        /// arrive from the driver's polling.
        /// </summary>
        public int polls;

        public Gate(int pollingMin = 1, int pollingMax = 1)
        {
            ID = "gate"; Name = "Gate"; Model = "G1"; URL = "https://example.com/gate";
            hasPolling = true;
            this.pollingMin = pollingMin;
            this.pollingMax = pollingMax;
        }

        public override void pollingUpdate() { Interlocked.Increment(ref polls); }
    }

    /// <summary>
    /// The gate's driver. It has TCP connection prompts, polling, shade time and saved state, plus
    /// an Open action, a Speed property and an Opened event.
    /// </summary>
    public class GateDriver : CPLLCSDKExtensionBase
    {
        public readonly ConcurrentQueue<string> ran = new ConcurrentQueue<string>();

        public GateDriver(string dir, string id, Gate gate, Action<CPLLCSDKDeviceSettings> settings = null)
            : base(new DriverControllerCreationArgs(dir), new DriverImplementationResources(new ConsoleComponentLogger(), new DriverInitLogger()), id)
        {
            Base = this;
            Entity = this;
            Device = gate;
            // These flags are set before beginExtension and standardPromptsExtension run. The
            // callback runs after the defaults, so a test can change any of them; the PIN test
            // turns on promptPin this way.
            Settings.isTcp = true;
            Settings.defHost = "192.168.1.20";
            Settings.defPort = 23;
            Settings.promptPolling = true;
            Settings.promptShadeTime = true;
            Settings.useSaveState = true;
            settings?.Invoke(Settings);
            beginExtension(true);
            standardPromptsExtension();
            endExtension(ApplyConfigurationItems);
            beginProperties();
            // Records "Open:" plus the speed argument, then raises Opened. The event is created
            // further down, which works because it is looked up only when the action runs.
            SOLNOTECAction.Create(this, "Open", "Open Gate").onExecuted = (a, args) =>
            {
                ran.Enqueue(a + ":" + args["speed"].AsLong());
                Events["Opened"].Trigger();
            };
            // Records the value, then writes it back to Value so the host sees it echoed. A "7"
            // sent as text reads back as 7.
            Properties["Speed"] = new SOLNOTECProperty<long>(this, "Speed", (v) => { ran.Enqueue("Speed:" + v); ((SOLNOTECProperty<long>)Properties["Speed"]).Value = v; });
            new SOLNOTECEvent(this, "Opened", "Gate Opened", true);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            base.ApplyConfigurationItems(action, stepId, values);
            // A host that does not parse as an IP address, such as "gate.local", puts "Enter a
            // valid IP address" on the IP item.
            if (!IPAddress.TryParse(Integrator.getString(CPLLCIO.ioHost), out IPAddress ip)) { CPLLCIO.invalidIPAddress(eDict, Integrator); }
            // Polling starts only after an apply with no errors.
            if (eDict.Count == 0) { startPolling(); }
            onEnd();
            return handleApplyConfigurationItemsReturn();
        }

        public override void onInitialize()
        {
            // Publishes Is Online from the licence and device availability before marking the
            // driver initialized.
            setOnline(this, Device, isLicensed, toConsole, "gate");
            isInitialized = true;
        }
    }

    /// <summary>
    /// Reaches a private field, property or method of an object, declared by its type or a base type.
    /// </summary>
    public static class Reflect
    {
        /// <summary>
        /// Covers instance and static, public and non-public members.
        /// </summary>
        public const BindingFlags cAny = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Walks from t up through the base types and returns the first match. With DeclaredOnly
        /// each type is asked only for its own members, which is what lets private members of a
        /// base type be found.
        /// </summary>
        static T member<T>(Type t, Func<Type, T> find) where T : MemberInfo { for (; t != null; t = t.BaseType) { T m = find(t); if (m != null) return m; } return null; }
        public static object get(object o, string name)
        {
            FieldInfo f = member(o.GetType(), t => t.GetField(name, cAny | BindingFlags.DeclaredOnly));
            // Looks for a field first, then a property. A name matching neither ends in a
            // NullReferenceException, because the property lookup returns null.
            return f != null ? f.GetValue(o) : member(o.GetType(), t => t.GetProperty(name, cAny | BindingFlags.DeclaredOnly)).GetValue(o);
        }
        /// <summary>
        /// Looks up by name only, so a type with overloads of that name makes GetMethod throw
        /// AmbiguousMatchException.
        /// </summary>
        public static object call(object o, string name, params object[] args) { return member(o.GetType(), t => t.GetMethod(name, cAny | BindingFlags.DeclaredOnly)).Invoke(o, args); }
    }

    /// <summary>
    /// The host's side: applies configuration through the driver's controller and records the
    /// property values and events it receives.
    /// </summary>
    public sealed class HostSide : IDisposable
    {
        /// <summary>
        /// Unique per instance, so drivers with the same id in different tests never share a
        /// directory.
        /// </summary>
        public readonly string dir = Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds every property change in arrival order, repeats included.
        /// </summary>
        public readonly ConcurrentQueue<KeyValuePair<string, DriverEntityValue>> published = new ConcurrentQueue<KeyValuePair<string, DriverEntityValue>>();
        public readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        /// <summary>
        /// Subscribes after the constructor has run, so anything the driver publishes while being
        /// built is not recorded.
        /// </summary>
        public T watch<T>(T entity) where T : ReflectedAttributeDriverEntity
        {
            entity.PropertyValueChanged += (s, e) => published.Enqueue(new KeyValuePair<string, DriverEntityValue>(e.PropertyId, e.Value));
            entity.EventRaised += (s, e) => events.Enqueue(e.EventId);
            return entity;
        }

        public static ConfigurationItemErrors defaults(DataDrivenConfigurationController c)
        {
            // Applies every item's default except Saved items, with a null step.
            return c.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.ApplyDefaults, null,
                c.Args.Definition.Items.Where(i => i.Kind != ConfigurationItemKind.Saved).ToDictionary(i => i.Id, i => i.Default));
        }

        public static ConfigurationItemErrors apply(DataDrivenConfigurationController c, string step, params object[] idValue)
        {
            Dictionary<string, DriverEntityValue?> values = new Dictionary<string, DriverEntityValue?>();
            // Takes id, value pairs; DriverEntityValue.From converts each CLR value.
            for (int i = 0; i < idValue.Length; i += 2) { values[(string)idValue[i]] = DriverEntityValue.From(idValue[i + 1]); }
            return c.ApplyConfigurationItemValues(DataDrivenConfigurationController.ApplyConfigurationAction.UpdateValue, step, values);
        }

        /// <summary>A command's arguments from name/value pairs.</summary>
        public static Dictionary<string, DriverEntityValue> args(params object[] nameValue)
        {
            Dictionary<string, DriverEntityValue> d = new Dictionary<string, DriverEntityValue>();
            for (int i = 0; i < nameValue.Length; i += 2) d[(string)nameValue[i]] = DriverEntityValue.From(nameValue[i + 1]);
            return d;
        }

        public List<DriverEntityValue> values(string id)
        {
            // A snapshot of the values published for id, oldest first.
            return published.Where(p => p.Key == id).Select(p => p.Value).ToList();
        }

        public static bool until(Func<bool> done, int ms = 3000)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
            // Checks every 20 ms until ms have passed. The last check lets a condition met right
            // at the deadline count.
            while (!done() && DateTime.UtcNow < end) { Thread.Sleep(20); }
            return done();
        }

        public void Dispose()
        {
            // Removes the directory and everything drivers wrote in it.
            if (Directory.Exists(dir)) { Directory.Delete(dir, true); }
        }
    }
}
