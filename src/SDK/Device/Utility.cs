/*
 * A limit the user sets on one reading of a device page (humidity, UV, rain, ...) and the change
 * event pair that follows it. The static helpers work on a page's whole list: declare the limits
 * as setup items, read them back, create and remove the events, and drive them from the current
 * readings. A reading the device does not support gets no item and no events; a blank limit
 * leaves its events alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    public class Utility
    {
        public string attributeName { get; set; }
        public string label { get; set; }
        public string description { get; set; }
        public Func<bool> isSupported { get; set; }
        public Func<double> value { get; set; }
        /// <summary>
        /// The above event fires when the reading falls below the limit instead of rising above it.
        /// </summary>
        public bool isInverted { get; set; }
        public string aboveEventId { get; set; }
        public string aboveEventName { get; set; }
        public string belowEventId { get; set; }
        public string belowEventName { get; set; }

        /// <summary>
        /// The limit last read by resetHumidity.
        /// </summary>
        public double? limit { get; private set; }
        private SOLNOTECChangeEvent changeEvent;

        private bool supported => isSupported?.Invoke() ?? false;

        /// <summary>
        /// A number in invariant culture, else null (blank or not a number).
        /// </summary>
        public static double? getNullableDouble(string s)
        {
            double d;
            return double.TryParse((s ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : (double?)null;
        }

        /// <summary>
        /// Declares a limit item (text, blank by default) for each supported reading.
        /// </summary>
        public static void refreshHumidityAttrs(ICPLLCOwner owner, IEnumerable<Utility> defs, Action<string> console)
        {
            foreach (Utility u in defs.Where(d => d.supported))
            {
                console?.Invoke($"Utility.refreshHumidityAttrs() - {u.attributeName}");
                owner.Integrator.addString(u.attributeName, u.label, u.description, string.Empty, false, false);
            }
        }

        /// <summary>
        /// Reads each limit back and forgets its event's state, so the next update fires afresh.
        /// </summary>
        public static void resetHumidity(ICPLLCOwner owner, IEnumerable<Utility> defs, Action<string> console)
        {
            foreach (Utility u in defs)
            {
                u.limit = u.supported ? getNullableDouble(owner.Integrator.getString(u.attributeName)) : null;
                u.changeEvent?.Reset();
                console?.Invoke($"Utility.resetHumidity() - {u.attributeName} = {u.limit}");
            }
        }

        /// <summary>
        /// Withdraws every event of the list.
        /// </summary>
        public static void clearHumidity(ICPLLCOwner owner, IEnumerable<Utility> defs, Action<string> console)
        {
            foreach (Utility u in defs)
            {
                SOLNOTECEvent.Remove(owner, u.aboveEventId);
                SOLNOTECEvent.Remove(owner, u.belowEventId);
                u.changeEvent = null;
            }
            console?.Invoke("Utility.clearHumidity()");
        }

        /// <summary>
        /// Creates the event pair of each supported reading through create(aboveId, aboveName,
        /// belowId, belowName).
        /// </summary>
        public static void enableEvents(IEnumerable<Utility> defs, Func<string, string, string, string, SOLNOTECChangeEvent> create, Action<string> console)
        {
            foreach (Utility u in defs.Where(d => d.supported))
            {
                console?.Invoke($"Utility.enableEvents() - {u.aboveEventId}, {u.belowEventId}");
                u.changeEvent = create(u.aboveEventId, u.aboveEventName, u.belowEventId, u.belowEventName);
            }
        }

        /// <summary>
        /// Fires above when a reading passes its limit (falls below it when inverted) and below when
        /// it comes back.
        /// </summary>
        public static void updateHumidity(IEnumerable<Utility> defs, Action<string> console)
        {
            foreach (Utility u in defs.Where(d => d.limit.HasValue && d.supported))
            {
                double v = u.value();
                console?.Invoke($"Utility.updateHumidity() - {u.attributeName} {v} / {u.limit}");
                u.changeEvent?.Update(u.isInverted ? (v < u.limit.Value) : (v > u.limit.Value));
            }
        }
    }
}
