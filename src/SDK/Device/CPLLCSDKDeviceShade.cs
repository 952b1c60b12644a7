/*
 * The native shade model of a cover (the blind driver's shades). establishAttributes gives the
 * owner its setup and configuration controller, then declares the shade's properties and host
 * commands on the owner. Link, handleInitialization and Update publish the cover's state whenever
 * asked, initializing or not; commands go to the cover's own methods. Unlicensed, the shade shows
 * itself offline with "License Expired" and refuses commands.
 *
 * Properties: "Position" (0 closed .. 100 open, with hasPosition), "Tilt" (0..100, covers with
 * tilt), "Move State" (stopped, opening, closing, moving, opened, closed), "Is Online" (licensed
 * and available), "Status" ("", "Offline" or "License Expired").
 * Commands: "Open", "Close", "Stop" (covers with stop), "Set Position" (argument "position"
 * 0..100, with hasPosition), "Set Tilt" (argument "tilt" 0..100), "Tilt Open", "Tilt Close"
 * (covers with tilt), "Jog Open", "Jog Close" (covers with jog).
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceShade : CPLLCSDKDeviceBase, IDisposable
    {
        public const string ioPosition = "Position";
        public const string ioTilt = "Tilt";
        public const string ioMoveState = "Move State";
        public const string ioStatus = "Status";

        public CPLLCSDKDeviceShade(ICPLLCOwner owner, SOLNOTECCoverDevice device) : base(owner, device, "Shade")
        {
            this.device = device;
        }

        private readonly SOLNOTECCoverDevice device;
        private SOLNOTECProperty<long> position, tilt;
        private SOLNOTECProperty<string> moveState, status;

        /// <summary>
        /// Whether the cover reports its position; set by the caller before establishAttributes.
        /// </summary>
        public bool hasPosition { get; set; }

        protected override void established()
        {
            onConsole?.Invoke($"{name}.established() for {device.Name} - position {hasPosition}, tilt {device.hasTilt}, stop {device.hasStop}, jog {device.hasJog}");
            property<bool>("Is Online");
            moveState = property<string>(ioMoveState);
            status = property<string>(ioStatus);
            action("Open", "Open", (a) => device.setOpen());
            action("Close", "Close", (a) => device.setClose());
            if (device.hasStop) action("Stop", "Stop", (a) => device.setStop());
            if (hasPosition)
            {
                position = property<long>(ioPosition);
                action("Set Position", "Set Position", (a) => device.setPosition(fraction(a, "position")));
            }
            if (device.hasTilt)
            {
                tilt = property<long>(ioTilt);
                action("Set Tilt", "Set Tilt", (a) => device.setTiltPosition(fraction(a, "tilt")));
                action("Tilt Open", "Tilt Open", (a) => device.setTiltOpen());
                action("Tilt Close", "Tilt Close", (a) => device.setTiltClose());
            }
            if (device.hasJog)
            {
                action("Jog Open", "Jog Open", (a) => device.setJogOpen());
                action("Jog Close", "Jog Close", (a) => device.setJogClose());
            }
        }

        public void Link() { publish(); }
        public void handleInitialization() { publish(); }
        public void Update() { publish(); }

        protected override void refresh()
        {
            moveState.Value = device.state.ToString();
            status.Value = !isLicensed ? "License Expired" : (device.isAvailable ? string.Empty : "Offline");
            if (position != null) position.Value = percent(device.position);
            if (tilt != null) tilt.Value = percent(device.tilt);
        }
    }
}
