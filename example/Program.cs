/*
 * The host's part for the blind platform, through the host SDK stand-in: constructs Platform with a
 * data directory and resources, applies its link step with the key and bridge addresses given,
 * prints the errors that come back, applies each shade child's setup (defaults) as it arrives and
 * lists it, then runs typed commands and prints each change of a shade's state:
 *   MOTION_BROADCAST=127.0.0.1 dotnet run --project example -- --key StandInUserKey16 --address 127.0.0.1 [--data DIR] [--debug]
 * Commands (N is the shade's number in the list): list, open N, close N, stop N, position N 0-100,
 * tilt N 0-100, favourite N, save N, jog N open|close, quit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Attributes;
using Crestron.DeviceDrivers.EntityModel.Base;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.MotionBlinds.Platform;
using SOLNOTEC.SDK.Platform;
using Apply = Crestron.DeviceDrivers.SDK.EntityModel.DataDrivenConfigurationController.ApplyConfigurationAction;

namespace Example
{
    /// <summary>
    /// Keeps the shade list and both name maps as static state shared by the platform's event
    /// handlers and the command loop. Every read or write of them happens under lock(shades).
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Identifiers used as they stand: the first is the step whose item defaults are gathered
        /// and then updated, the second is the property whose value is read as a map of devices.
        /// </summary>
        const string cLinkStep = "972411980", cManagedDevices = "972345611";
        /// <summary>
        /// Shades are kept in arrival order, and command number N picks shades[N-1], so removing a
        /// shade renumbers every shade after it.
        /// </summary>
        static readonly List<ConfigurableDriverEntity> shades = new List<ConfigurableDriverEntity>();
        /// <summary>
        /// names maps a controller id to the name taken from the managed-devices property; shown
        /// maps "id|property" to the value printed last.
        /// </summary>
        static readonly Dictionary<string, string> names = new Dictionary<string, string>(), shown = new Dictionary<string, string>();

        public static int Main(string[] args)
        {
            Dictionary<string, string> o = new Dictionary<string, string>();
            // Each argument loses its leading dashes and takes the next argument as its value
            // unless none follows or it starts with "--"; e.g. "--key K --debug" gives key=K and
            // debug=true. A repeated option keeps its last value.
            for (int i = 0; i < args.Length; i++) o[args[i].TrimStart('-')] = (i + 1 < args.Length && !args[i + 1].StartsWith("--")) ? args[++i] : "true";
            string Get(string name, string fallback) { return o.TryGetValue(name, out string v) ? v : fallback; }
            // Without --data, the data directory is a "motion-example" folder under the temp path;
            // CreateDirectory leaves an existing folder as it is.
            string data = Get("data", Path.Combine(Path.GetTempPath(), "motion-example"));
            Directory.CreateDirectory(data);

            using (Platform platform = new Platform(new DriverControllerCreationArgs(data),
                new DriverImplementationResources(new ConsoleComponentLogger(), new DriverInitLogger { DebugEnabled = o.ContainsKey("debug") })))
            {
                // For each batch of children, removed ids leave the list first, then each added
                // child is listed, watched for property changes and given its setup defaults at
                // once.
                platform.SubControllersChanged += (s, e) =>
                {
                    lock (shades)
                    {
                        shades.RemoveAll(c => e.Removed.Contains(c.ControllerId));
                        foreach (string id in e.Removed) Console.WriteLine("removed " + id);
                        foreach (ConfigurableDriverEntity c in e.Added)
                        {
                            shades.Add(c);
                            // The lambda captures c, so each change is reported under that child's
                            // id; changed prints nothing until the id has a name.
                            c.Entity.PropertyValueChanged += (x, p) => changed(c.ControllerId, p.PropertyId, p.Value.AsString());
                            // Passing a null step applies the defaults of every non-saved item
                            // across all steps.
                            Report("setup of " + c.ControllerId, c.ConfigurationController.ApplyConfigurationItemValues(Apply.ApplyDefaults, null, defaults(c.ConfigurationController)));
                        }
                    }
                };
                // The managed-devices value is a map from controller id to a map that holds
                // "Name".
                platform.PropertyValueChanged += (s, e) =>
                {
                    if (e.PropertyId != cManagedDevices) return;
                    lock (shades)
                    {
                        foreach (KeyValuePair<string, DriverEntityValue> m in (IDictionary<string, DriverEntityValue>)e.Value.Value)
                        {
                            // A name is recorded once per id, so later updates of the map never
                            // rename a shade.
                            if (names.ContainsKey(m.Key)) continue;
                            names[m.Key] = ((IDictionary<string, DriverEntityValue>)m.Value.Value)["Name"].AsString();
                            ConfigurableDriverEntity c = shades.FirstOrDefault(x => x.ControllerId == m.Key);
                            // A device named before its child arrives is not printed here and gets
                            // no seeded values, so that child's first property changes all print.
                            if (c == null) continue;
                            Console.WriteLine("shade " + describe(c));
                            // Seeds shown with the current values, so changed prints only what
                            // differs from this first description.
                            foreach (KeyValuePair<string, DriverEntityValue> p in c.Entity.PropertyValues) shown[m.Key + "|" + p.Key] = p.Value.AsString();
                        }
                    }
                };

                // Starts from the link step's defaults so that items not set below are still sent.
                // Key and address are empty strings when not given.
                Dictionary<string, DriverEntityValue?> link = defaults(platform.ConfigurationController, cLinkStep);
                link[CPLLCSDKPlatformStrings.addToken] = new DriverEntityValue(Get("key", string.Empty));
                link[CPLLCSDKPlatformStrings.addIP] = new DriverEntityValue(Get("address", string.Empty));
                Report("link step", platform.ConfigurationController.ApplyConfigurationItemValues(Apply.UpdateValue, cLinkStep, link));

                // The loop ends on quit or at end of input (a null line); leaving the using block
                // disposes the platform.
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (w.Length == 0) continue;
                    if (w[0] == "quit") break;
                    if (w[0] == "list") { lock (shades) { for (int i = 0; i < shades.Count; i++) Console.WriteLine((i + 1) + ". " + describe(shades[i])); } continue; }
                    ConfigurableDriverEntity shade = null;
                    // N counts from 1; a missing, non-numeric or out-of-range N leaves shade null.
                    lock (shades) { if (w.Length > 1 && int.TryParse(w[1], out int n) && n >= 1 && n <= shades.Count) shade = shades[n - 1]; }
                    if (shade == null) { Console.WriteLine("no such shade; list shows them"); continue; }
                    string arg = w.Length > 2 ? w[2] : string.Empty;
                    // A missing or non-numeric third word leaves value at 0, so "position 2" sends
                    // position 0.
                    long.TryParse(arg, out long value);
                    switch (w[0])
                    {
                        case "open": Run(shade, "Open"); break;
                        case "close": Run(shade, "Close"); break;
                        case "stop": Run(shade, "Stop"); break;
                        case "position": Run(shade, "Set Position", "position", value); break;
                        case "tilt": Run(shade, "Set Tilt", "tilt", value); break;
                        case "favourite": Run(shade, "setToFavorite"); break;
                        case "save": Run(shade, "saveToFavorite"); break;
                        // Any jog argument other than "close", including none, jogs open.
                        case "jog": Run(shade, arg == "close" ? "Jog Close" : "Jog Open"); break;
                        default: Console.WriteLine("unknown command " + w[0]); break;
                    }
                }
            }
            return 0;
        }

        /// <summary>The defaults of a controller's items (of one step), as the host applies them.</summary>
        static Dictionary<string, DriverEntityValue?> defaults(DataDrivenConfigurationController c, string step = null)
        {
            // Saved items are left out, and with a step only that step's items count. ToDictionary
            // throws if two items share an id.
            return c.Args.Definition.Items.Where(i => i.Kind != ConfigurationItemKind.Saved && (step == null || i.StepId == step)).ToDictionary(i => i.Id, i => i.Default);
        }

        static void Report(string what, ConfigurationItemErrors errors)
        {
            // A null result counts as acceptance; otherwise each item error prints on its own
            // line.
            if (errors == null) { Console.WriteLine(what + ": accepted"); return; }
            foreach (KeyValuePair<string, string> e in errors.ItemErrors) Console.WriteLine(what + ": error on \"" + e.Key + "\": " + e.Value);
        }

        static void Run(ConfigurableDriverEntity shade, string command, string name = null, long value = 0)
        {
            Dictionary<string, DriverEntityValue> args = new Dictionary<string, DriverEntityValue>();
            // Only the position and tilt commands carry an argument; the rest send an empty
            // dictionary.
            if (name != null) args[name] = new DriverEntityValue(value);
            if (!shade.Entity.DoCommand(command, args)) Console.WriteLine(command + " refused (see the log above)");
        }

        /// <summary>Prints a named shade's property when its value differs from the one printed last.</summary>
        static void changed(string id, string property, string value)
        {
            lock (shades)
            {
                // Nothing prints for an id without a name or for a value equal to the one printed
                // last. The assignment inside the output records the new value.
                if (!names.TryGetValue(id, out string name) || (shown.TryGetValue(id + "|" + property, out string last) && last == value)) return;
                Console.WriteLine(name + ": " + property + " " + (shown[id + "|" + property] = value));
            }
        }

        static string describe(ConfigurableDriverEntity c)
        {
            IReadOnlyDictionary<string, DriverEntityValue> p = c.Entity.PropertyValues;
            string Get(string id) { return p.TryGetValue(id, out DriverEntityValue v) ? v.AsString() : "-"; }
            // A missing property shows as "-", and a non-empty Status is appended. For example, a
            // child with no name and no properties reads "? (id): -, position -, tilt -, offline",
            // because online needs "Is Online" to read exactly "true".
            return (names.TryGetValue(c.ControllerId, out string name) ? name : "?") + " (" + c.ControllerId + "): " + Get("Move State")
                + ", position " + Get("Position") + ", tilt " + Get("Tilt") + ", " + (Get("Is Online") == "true" ? "online" : "offline")
                + (string.IsNullOrEmpty(p.TryGetValue("Status", out DriverEntityValue s) ? s.AsString() : null) ? string.Empty : ", " + s.AsString());
        }
    }
}
