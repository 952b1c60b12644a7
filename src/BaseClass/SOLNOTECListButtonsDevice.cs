/*
 * A device driven by choosing from a list, such as its scenes, modes or inputs: the buttons' names
 * in list order, and the press a hub driver's subclass carries out.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public List<string> buttons { get; set; } = new List<string>();

        public abstract void press(string button);
    }
}
