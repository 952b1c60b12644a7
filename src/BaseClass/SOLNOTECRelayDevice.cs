/*
 * A relay (outlet, switch or presence input): on (closed) or off. deviceEvents names the events the
 * device can report, such as a button's presses; its page declares one host event for each.
 * setOn is the driver's: a hub's subclass switches the relay; an input leaves it as it is.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public List<string> deviceEvents { get; } = new List<string>();

        public virtual void setOn(bool on) {}
    }
}
