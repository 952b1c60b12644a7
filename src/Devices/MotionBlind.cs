/*
 * Models one motorized cover driven through a bridge. User commands build JSON operations that are
 * sent with mDriver.Send, and bridge reports arrive in applyState, where they update
 * position, tilt, battery and signal. Positions are kept as cover fractions from 0 (closed) to 1
 * (open), which is the reverse of the device's 0 to 100 scale. Every move arms a watchdog timer,
 * and if no final report arrives the timer calls confirmStop itself. One-way motors (wirelessMode
 * 0) never report a position, so their state is inferred from the last command. All mutable state
 * changes under mLock, and onChanged is raised after the lock is released.
 */
using System;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One MOTION window covering, either a whole motor or one rail of a
    /// two-rail motor.
    /// </summary>
    public class MotionBlind : SOLNOTECCoverDevice
    {
        /// <summary>
        /// Raised after each state change, outside mLock.
        /// </summary>
        public Action<MotionBlind> onChanged;
        private readonly SOLNOTECMotionBlinds mDriver;
        private readonly object mLock = new object();
        private SOLNOTECTimer mMoveTimer;
        /// <summary>
        /// The cover fraction the last move was sent toward. It is null when no move is pending,
        /// which lets applyState treat a report nobody asked for as a stop.
        /// </summary>
        private double? mCommandedPosition;
        private int mLastDevicePosition;
        /// <summary>
        /// Set by Dispose without taking the lock, so armMove can refuse to create new timers.
        /// </summary>
        private volatile bool mDisposing;
        private string mMac;
        private string mDeviceType;
        private string mBridgeMac;
        private MotionRail mRail;
        private int mBlindType;
        /// <summary>
        /// The constructor always replaces this value, and uses 1 when the data has no
        /// wirelessMode.
        /// </summary>
        private int mWirelessMode = -1;
        private int mMaxAngle = 180;
        private double mBatteryVolts;
        private int mRssi;
        /// <summary>
        /// Last reported device position (0 to 100) of the other rail on the same motor, or -1
        /// until a report arrives; moveRail limits this rail's moves against it.
        /// </summary>
        private int mOtherRailPosition = -1;

        internal MotionBlind(SOLNOTECMotionBlinds driver, string mac, string deviceType,
                             string bridgeMac, MotionRail rail, JObject d)
        {
            mDriver = driver;
            setMac(mac);
            setDeviceType(deviceType);
            setBridgeMac(bridgeMac);
            setRail(rail);
            // d may be null, in which case the blind type defaults to 1 and the wireless mode to
            // 1, giving a two-way roller.
            setBlindType(MotionProtocol.number(d?["type"]) ?? 1);
            setWirelessMode(MotionProtocol.number(d?["wirelessMode"]) ?? 1);
            setMaxAngle(MotionProtocol.maxAngle(blindType, deviceType));

            // The name uses the last four characters of the MAC in upper case, or the whole MAC
            // when it has four characters or fewer.
            string suffix = mac.Length > 4 ? mac.Substring(mac.Length - 4).ToUpperInvariant() : mac.ToUpperInvariant();
            string typeName = deviceType == MotionProtocol.cWiFiGate ? "Gateway" : MotionProtocol.typeName(blindType);
            // Rail devices share their motor's MAC, so the rail enum name is appended to keep IDs
            // unique, e.g. mac + "#rtop".
            ID = rail == MotionRail.none ? mac : string.Format("{0}#r{1}", mac, rail);
            Name = rail == MotionRail.none
                ? typeName + " " + suffix
                : typeName + " " + suffix + " " + (rail == MotionRail.top ? "T" : "B");
            MAC = mac.ToUpperInvariant();
            Manufacturer = "MOTION";
            Model = typeName;
            Category = MotionProtocol.isCurtain(blindType, deviceType) ? SOLNOTECCoverCat.curtain : SOLNOTECCoverCat.blind;
            hasStop = true;
            hasTransition = true;
            // One-way motors give no feedback, so only two-way motors expose position; tilt,
            // favorites and jog are offered only on whole motors.
            hasPosition = isBiDirectional;
            hasTilt = isBiDirectional && rail == MotionRail.none
                && MotionProtocol.hasTilt(blindType, deviceType);
            hasFavorite = rail == MotionRail.none;
            hasSaveFavorite = rail == MotionRail.none;
            hasJog = rail == MotionRail.none;
            // Device scale 0..100, where device 0 maps to cover 1.0 (open), as applyState shows.
            positionScale.deviceMin = 0.0;
            positionScale.deviceMax = 100.0;
            // No report will ever set a one-way cover's state, so it starts as stopped.
            if (!isBiDirectional)
            {
                state = SOLNOTECMoveState.stopped;
            }
            isInitialized = true;
        }

        public string mac { get { return mMac; } }

        private void setMac(string v)
        {
            mMac = v;
        }

        public string deviceType { get { return mDeviceType; } }

        private void setDeviceType(string v)
        {
            mDeviceType = v;
        }

        public string bridgeMac { get { return mBridgeMac; } }

        private void setBridgeMac(string v)
        {
            mBridgeMac = v;
        }

        public MotionRail rail { get { return mRail; } }

        private void setRail(MotionRail v)
        {
            mRail = v;
        }

        public int blindType { get { return mBlindType; } }

        private void setBlindType(int v)
        {
            mBlindType = v;
        }

        public int wirelessMode { get { return mWirelessMode; } }

        private void setWirelessMode(int v)
        {
            mWirelessMode = v;
        }

        public int maxAngle { get { return mMaxAngle; } }

        private void setMaxAngle(int v)
        {
            mMaxAngle = v;
        }

        public double batteryVolts { get { return mBatteryVolts; } }

        private void setBatteryVolts(double v)
        {
            mBatteryVolts = v;
        }

        public int rssi { get { return mRssi; } }

        private void setRssi(int v)
        {
            mRssi = v;
        }

        /// <summary>
        /// Any mode other than 0 counts as two-way, including the constructor's default of 1.
        /// </summary>
        public bool isBiDirectional { get { return wirelessMode != 0; } }

        public override string ToString()
        {
            return string.Format("{0} {1} {2} {3} {4} {5} {6} {7} {8}V", isAvailable, ID, Name, state, position, tilt,
                blindType, wirelessMode, batteryVolts);
        }

        /// <summary>
        /// Merges one bridge report into this cover. Rail covers read their rail's suffixed keys,
        /// "Right" for top and "Left" for bottom, while whole motors read the plain keys. isFinal
        /// marks a report that ends a move, and it always confirms the stop.
        /// </summary>
        internal void applyState(JObject d, bool isFinal)
        {
            onConsole?.Invoke(string.Format("({0}) applying state isMoving={1}", ID, isFinal));
            if (d == null) { return; }
            lock (mLock)
            {
                // For example, a top rail reads currentAngleRight and targetPositionRight and
                // caches currentAngleLeft as the other rail's position.
                string own = rail == MotionRail.top ? "Right" : rail == MotionRail.bottom ? "Left" : string.Empty;
                string otherRail = rail == MotionRail.top ? "Left" : "Right";

                int? mode = MotionProtocol.number(d["wirelessMode"]);
                if (mode.HasValue) { setWirelessMode(mode.Value); }
                int? rssiV = MotionProtocol.number(d["RSSI"]);
                if (rssiV.HasValue) { setRssi(rssiV.Value); }
                // The rail's own battery key is tried first, then the motor-wide one, and the
                // reading is divided by 100, so 1210 becomes 12.1 V.
                int? volts = MotionProtocol.number(d["batteryLevel" + own]);
                volts = volts ?? MotionProtocol.number(d["batteryLevel"]);
                if (volts.HasValue) { setBatteryVolts(volts.Value / 100.0); }

                // Cached position of the other rail of the same motor.
                if (rail != MotionRail.none)
                {
                    int? other = MotionProtocol.number(d["currentAngle" + otherRail]);
                    if (other.HasValue) { mOtherRailPosition = clampDevice(other.Value); }
                }

                if (hasTilt)
                {
                    int? angle = MotionProtocol.number(d["currentAngleY"]);
                    if (angle.HasValue)
                    {
                        // The angle is clamped to 0..maxAngle and then scaled: 90 with maxAngle
                        // 180 gives tilt 0.5, and 200 gives 1.0.
                        tilt = System.Math.Min(System.Math.Max(angle.Value, 0), maxAngle) / (double)maxAngle;
                    }
                }

                int? pos = MotionProtocol.number(d["currentAngle" + own]);
                int? target = MotionProtocol.number(d[own.Length == 0 ? "operation" : "targetPosition" + own]);
                // The operation code gives the direction of travel; when the rail key is absent, the
                // motor-wide operation is used instead.
                int? motion = target ?? MotionProtocol.number(d["operation"]);
                // One-way motors and reports without a position stop here. Because the return is
                // inside the lock, the onChanged call at the end is skipped as well.
                if (!isBiDirectional || !pos.HasValue) { return; }

                double previous = position;
                mLastDevicePosition = clampDevice(pos.Value);
                // The device scale is inverted, so device 30 gives position 0.7.
                position = (100 - mLastDevicePosition) / 100.0;

                // The checks run in this order: a final report wins, then an open or close code
                // marks travel, then a stop code, a report with no pending command, or the plain
                // moving state confirms the stop. Otherwise the direction chosen by beginMove
                // stays in place until the target is reported.
                if (isFinal) { confirmStop(); }
                else if (motion == MotionProtocol.cOpen) { state = SOLNOTECMoveState.opening; }
                else if (motion == MotionProtocol.cClose) { state = SOLNOTECMoveState.closing; }
                else if (state == SOLNOTECMoveState.moving || !mCommandedPosition.HasValue || motion == MotionProtocol.cStop)
                {
                    confirmStop();
                }
                // While the cover is still moving, the watchdog is rearmed with the same 120 delay
                // used for two-way moves, so a lost final report cannot leave the cover shown as
                // moving.
                if (isMoving) { armMove(120.0); }
                isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
                onConsole?.Invoke(string.Format("({0}) applied state device position: {1}, coverPosition: {2}, state: {3}", ID, previous, position, state));
            }
            onChanged?.Invoke(this);
        }

        /// <summary>
        /// onChanged is raised only when availability actually flips, so repeated identical calls
        /// stay silent.
        /// </summary>
        internal void markAvailable(bool avail)
        {
            onConsole?.Invoke(string.Format("({0}) mark as available: {1}", ID, avail));
            if (isAvailable == avail) { return; }
            isAvailable = avail;
            onChanged?.Invoke(this);
        }

        /// <summary>
        /// Ends a move by dropping the watchdog and the pending command, then derives the state
        /// from position. Callers hold mLock. One-way motors adopt the commanded position because
        /// no report supplies one. For example, 0.997 counts as opened, 0.003 as closed and 0.5 as
        /// stopped.
        /// </summary>
        private void confirmStop()
        {
            onConsole?.Invoke(string.Format("({0}) confirming stop - position: {1}", ID, position));
            mMoveTimer?.Dispose();
            mMoveTimer = null;
            double? commandedPosition = mCommandedPosition;

            mCommandedPosition = null;
            if (!isBiDirectional && commandedPosition.HasValue)
            {
                position = commandedPosition.Value;
            }
            if (position >= 0.995) state = SOLNOTECMoveState.opened;
            else if (position <= 0.005) state = SOLNOTECMoveState.closed;
            else state = SOLNOTECMoveState.stopped;
            isOn = state == SOLNOTECMoveState.closed;
        }

        /// <summary>
        /// Replaces any running watchdog with a new timer that confirms the stop when it fires.
        /// Callers hold mLock.
        /// </summary>
        private void armMove(double secs)
        {
            onConsole?.Invoke(string.Format(@"({0}) arming moving - delay: {1}", ID, secs));
            mMoveTimer?.Dispose();
            mMoveTimer = null;
            // Once Dispose has run, no new timer is created.
            if (mDisposing) { return; }
            SOLNOTECTimer timer = null;
            timer = new SOLNOTECTimer(delegate
            {
                lock (mLock)
                {
                    // A timer that was replaced or disposed after being armed no longer matches
                    // mMoveTimer and does nothing, so a late firing cannot end a newer move.
                    if (mMoveTimer != timer) { return; }
                    mMoveTimer = null;
                    confirmStop();
                }
                onChanged?.Invoke(this);
            }, secs, false, false);
            timer.onException = onException;
            mMoveTimer = timer;
        }

        private static int clampDevice(int v)
        {
            return System.Math.Min(System.Math.Max(v, 0), 100);
        }

        /// <summary>
        /// A whole motor gets the open operation code 1 with commanded 1.0, while a rail gets
        /// device position 0, its open end.
        /// </summary>
        public override void setOpen()
        {
            onConsole?.Invoke("moving blind up: " + ID);
            if (rail != MotionRail.none) { moveRail(0); return; }
            moveWhole(1.0, new JObject { { "operation", MotionProtocol.cOpen } });
        }

        /// <summary>
        /// A whole motor gets the close code 0 with commanded 0.0, while a rail gets device
        /// position 100.
        /// </summary>
        public override void setClose()
        {
            onConsole?.Invoke("moving blind down: " + ID);
            if (rail != MotionRail.none) { moveRail(100); return; }
            moveWhole(0.0, new JObject { { "operation", MotionProtocol.cClose } });
        }

        public override void setStop()
        {
            onConsole?.Invoke("stopping blind: " + ID);
            // The stop code 2 goes under the rail's key, or under operation for a whole motor.
            string op = rail == MotionRail.top ? "Right" : rail == MotionRail.bottom ? "Left" : "operation";
            mDriver.Send(this, new JObject { { op, MotionProtocol.cStop } });
            lock (mLock)
            {
                mCommandedPosition = null;
                // Two-way motors wait for the bridge to report where they stopped, with the
                // watchdog as backstop, while one-way motors are marked stopped at once.
                if (isBiDirectional) { armMove(120.0); }
                else { state = SOLNOTECMoveState.stopped; isOn = false; mMoveTimer?.Dispose(); mMoveTimer = null; }
            }
            onChanged?.Invoke(this);
        }

        public override void setPosition(double value)
        {
            onConsole?.Invoke(string.Format(@"({0}) updating blind position - value: {1}", ID, value));
            // Input is clamped first. One-way motors can only fully open or close, so a value of
            // 0.5 or above opens.
            value = System.Math.Min(System.Math.Max(value, 0.0), 1.0);
            if (!isBiDirectional)
            {
                if (value >= 0.5) { setOpen(); } else { setClose(); }
                return;
            }
            // Converts a cover fraction to a device position: 0.7 becomes 30, and 0.333 rounds to
            // 67.
            int target = (int)System.Math.Round((1.0 - value) * 100.0);
            if (rail != MotionRail.none) { moveRail(target); return; }
            moveWhole(value, new JObject { { "targetPosition", target } });
        }

        public override void setTiltPosition(double value)
        {
            onConsole?.Invoke(string.Format(@"({0}) updating blind tilt - value: {1}", ID, value));
            if (!hasTilt) { return; }
            value = System.Math.Min(System.Math.Max(value, 0.0), 1.0);
            // Tilt is sent as a share of maxAngle, so 0.5 with maxAngle 90 sends 45. The local
            // tilt is updated without waiting for a report.
            mDriver.Send(this, new JObject { { "targetAngle", (int)System.Math.Round(value * maxAngle) } });
            lock (mLock) { tilt = value; }
            onChanged?.Invoke(this);
        }

        public override void setTiltOpen() { setTiltPosition(1.0); }

        public override void setTiltClose() { setTiltPosition(0.0); }

        public override void setFavorite()
        {
            onConsole?.Invoke("moving blind to favorite position: " + ID);
            if (!hasFavorite) { return; }
            // Sends the go-favorite code 12. The target isn't known locally, so the pending
            // command is cleared and the cover is marked stopped until a report sets its position.
            mDriver.Send(this, new JObject { { "operation", MotionProtocol.cGoFavorite } });
            lock (mLock)
            {
                mCommandedPosition = null;
                state = SOLNOTECMoveState.stopped;
                if (isBiDirectional) { armMove(120.0); }
            }
            onChanged?.Invoke(this);
        }

        public override void saveFavorite()
        {
            onConsole?.Invoke("saving favorite position: " + ID);
            if (!hasSaveFavorite) { return; }
            // Save-favorite (11) and jog (7, 8) only send their code and leave local state to
            // later reports.
            mDriver.Send(this, new JObject { { "operation", MotionProtocol.cSaveFavorite } });
        }

        public override void setJogOpen()
        {
            onConsole?.Invoke("jogging blind up: " + ID);
            if (!hasJog) { return; }
            mDriver.Send(this, new JObject { { "operation", MotionProtocol.cJogUp } });
        }

        public override void setJogClose()
        {
            onConsole?.Invoke("jogging blind down: " + ID);
            if (!hasJog) { return; }
            mDriver.Send(this, new JObject { { "operation", MotionProtocol.cJogDown } });
        }

        /// <summary>
        /// Sends the command first, then records the move and arms the watchdog through beginMove.
        /// </summary>
        private void moveWhole(double commanded, JObject op)
        {
            onConsole?.Invoke(string.Format(@"({0}) moving whole blind - commanded: {1}", ID, commanded));
            mDriver.Send(this, op);
            beginMove(commanded);
        }

        /// <summary>
        /// own is a device position from 0 to 100 for this rail.
        /// </summary>
        private void moveRail(int own)
        {
            onConsole?.Invoke(string.Format(@"({0}) moving rail - own: {1}", ID, own));
            if (!isBiDirectional)
            {
                // On a one-way rail, a device position of 0 or below sends open code 1 with
                // commanded 1.0, and anything else sends close code 0 with commanded 0.0.
                string railKey = rail == MotionRail.top ? "Right" : "Left";
                moveWhole(own <= 0 ? 1 : 0, new JObject { { railKey, own <= 0 ? MotionProtocol.cOpen : MotionProtocol.cClose } });
                return;
            }
            int value;
            lock (mLock)
            {
                value = own;
                // Limits the move against the other rail's last known position. A top rail asking
                // for 80 while the other rail reports 60 sends 60, and a bottom rail asking for 40
                // also sends 60. With no report yet (-1), own is sent unchanged.
                if (mOtherRailPosition >= 0)
                {
                    value = rail == MotionRail.top
                        ? System.Math.Min(own, mOtherRailPosition)
                        : System.Math.Max(own, mOtherRailPosition);
                }
            }
            onConsole?.Invoke(string.Format(@"({0}) calculated again (adjusted value) - value: {1}", ID, value));
            string key = rail == MotionRail.top ? "Right" : "Left";
            // Converts a device position to a cover fraction, so 60 gives 0.4.
            moveWhole((100 - value) / 100.0, new JObject { { key, value } });
        }

        /// <summary>
        /// Records the commanded cover fraction and picks a direction before any report arrives. A
        /// two-way motor already within 0.005 of the target keeps its current state, while a
        /// one-way motor always gets a direction and counts as opening only for a full open.
        /// </summary>
        private void beginMove(double commanded)
        {
            onConsole?.Invoke(string.Format("({0}) beginning move - value: {1}", ID, commanded));
            lock (mLock)
            {
                mCommandedPosition = commanded;
                if (System.Math.Abs(position - commanded) > 0.005 || !isBiDirectional)
                {
                    // For example, from position 0.3, commanded 0.8 gives opening and commanded
                    // 0.1 gives closing.
                    state = (commanded > position || (!isBiDirectional && commanded >= 1.0))
                        ? SOLNOTECMoveState.opening
                        : SOLNOTECMoveState.closing;
                }
                isOn = state == SOLNOTECMoveState.closed || state == SOLNOTECMoveState.closing;
                // One-way moves are treated as done after 20 instead of 120, at which point
                // confirmStop adopts the commanded position.
                armMove(isBiDirectional ? 120.0 : 20.0);
            }
            onChanged?.Invoke(this);
        }

        /// <summary>
        /// Stops the watchdog. mDisposing is set before the lock is taken, so any later armMove
        /// call returns early.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("dispose command by devices to 'blind' device driver: " + ID);
            mDisposing = true;
            lock (mLock) { mMoveTimer?.Dispose(); mMoveTimer = null; }
        }
    }
}
