/*
 * The page of an open/close/stop device (a shade shown as a page): Open, Close and Stop buttons
 * with the icons and texts of the settings, the state as feedback text on the tile, and the
 * position where the device is a cover that has one. Unless only the device's feedback is to be
 * shown, a command shows the commanded travel at once and its end after the transition time,
 * until the device reports a state of its own. With "Use Auto" an open closes again after the
 * delay. Events "Opened" and "Closed" fire when the shown state reaches an end.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceTriState : CPLLCSDKDevicePage, IDisposable
    {
        public CPLLCSDKDeviceTriState(ICPLLCOwner owner, SOLNOTECTriStateDevice device) : base(owner, device, "TriState")
        {
            this.device = device;
            open = button(CPLLCSDKUIX.openButton(settings), "Open");
            close = button(CPLLCSDKUIX.closeButton(settings), "Close");
            stop = button(CPLLCSDKUIX.stopButton(device, settings), "Stop");
        }

        private readonly SOLNOTECTriStateDevice device;
        private readonly CPLLCSDKExtensionUIButton open, close, stop;
        private SOLNOTECProperty<long> position;
        private SOLNOTECEvent opened, closed;
        /// <summary>
        /// The state shown for a command until the device reports another state than reported.
        /// </summary>
        private SOLNOTECMoveState? commanded;
        private SOLNOTECMoveState reported;
        private SOLNOTECMoveState? shown;
        private SOLNOTECTimer travel;

        private SOLNOTECCoverDevice cover { get { return (device.hasPosition) ? device as SOLNOTECCoverDevice : null; } }

        protected override void addProperties()
        {
            if (cover != null) position = property<long>("Position");
        }

        protected override void addEvents()
        {
            opened = trigger("Opened", "Opened");
            closed = trigger("Closed", "Closed");
        }

        protected override void linkControls()
        {
            linkButton(open, moveOpen);
            linkButton(close, moveClose);
            linkButton(stop, halt);
        }

        protected override void initializeUI()
        {
            refreshButton(open, CPLLCSDKUIX.openButton(settings));
            refreshButton(close, CPLLCSDKUIX.closeButton(settings));
            refreshButton(stop, CPLLCSDKUIX.stopButton(device, settings));
        }

        protected override string controlsUI(int indent)
        {
            return CPLLCSDKUIX.uiControlGroupBegin(indent)
                + lineUI("Label", "State", CPLLCSDKUIX.uiLabel("Device State"), indent + 3)
                + ((position == null) ? string.Empty : lineUI("Label", "Position", CPLLCSDKUIX.uiLabel("Position"), indent + 3))
                + buttonsUI(indent + 3, open, stop, close)
                + CPLLCSDKUIX.uiControlGroupEnd(indent);
        }

        private void moveOpen()
        {
            move(SOLNOTECMoveState.opening, SOLNOTECMoveState.opened, device.transitionOpen, device.setOpen);
            armAuto(moveClose);
        }

        private void moveClose()
        {
            cancelAuto();
            move(SOLNOTECMoveState.closing, SOLNOTECMoveState.closed, device.transitionClose, device.setClose);
        }

        /// <summary>
        /// Sends the command and, unless only feedback is shown, shows moving until the device reports
        /// another state, and end (if any) once the ms of travel have passed.
        /// </summary>
        private void move(SOLNOTECMoveState moving, SOLNOTECMoveState? end, long ms, Action send)
        {
            send();
            lock (mLock)
            {
                travel?.Dispose();
                travel = null;
                if (!settings.useOnlyFeedback)
                {
                    commanded = moving;
                    reported = device.state;
                    if (end.HasValue) travel = new SOLNOTECTimer(() => arrived(end.Value), Math.Max(ms, 0), false, true) { onException = onException };
                }
            }
            update();
        }

        private void arrived(SOLNOTECMoveState end)
        {
            lock (mLock)
            {
                travel = null;
                if (commanded.HasValue) commanded = end;
            }
            update();
        }

        private void halt()
        {
            cancelAuto();
            move(SOLNOTECMoveState.stopped, null, 0, device.setStop);
        }

        protected override void refresh()
        {
            if (commanded.HasValue && (device.state != reported)) commanded = null;
            SOLNOTECMoveState s = commanded ?? device.state;
            show(((s == SOLNOTECMoveState.closed) || (s == SOLNOTECMoveState.closing)) ? settings.iconClose : settings.iconOpen, feedback(s));
            if (position != null) position.Value = percent(cover.position);
            if (shown.HasValue && (shown != s))
            {
                if (s == SOLNOTECMoveState.opened) opened?.Trigger();
                if (s == SOLNOTECMoveState.closed) closed?.Trigger();
            }
            shown = s;
        }

        private string feedback(SOLNOTECMoveState s)
        {
            switch (s)
            {
                case SOLNOTECMoveState.opened: return settings.uiOpenFeedback;
                case SOLNOTECMoveState.closed: return settings.uiCloseFeedback;
                case SOLNOTECMoveState.opening: return settings.uiOpening;
                case SOLNOTECMoveState.closing: return settings.uiClosing;
                default: return settings.uiStopFeedback;
            }
        }

        public override void Dispose()
        {
            lock (mLock)
            {
                travel?.Dispose();
                travel = null;
            }
            base.Dispose();
        }
    }
}
