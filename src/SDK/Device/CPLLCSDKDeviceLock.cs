/*
 * A lock as the host's lock entity, without a page: properties "Is Locked", "Lock State" (Locked or
 * Unlocked) and "Last Event" (lock:Event with the type and the user of the last change), actions
 * "Lock" and "Unlock", events "Locked" and "Unlocked" and one event per user of the lock under the
 * user's own id (the paired lock's Trigger(user) fires it). Update publishes whenever asked.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceLock : CPLLCSDKDevicePage, IDisposable
    {
        public CPLLCSDKDeviceLock(ICPLLCOwner owner, SOLNOTECLockDevice device) : base(owner, device, "Lock")
        {
            this.device = device;
        }

        private readonly SOLNOTECLockDevice device;
        private SOLNOTECProperty<bool> isLocked;
        private SOLNOTECProperty<string> lockState;
        private SOLNOTECProperty<LockEvent> lastEvent;
        private SOLNOTECEvent locked, unlocked;
        private bool? shown;

        public void Update() { publish(); }

        public override void handleInitialization() { publish(); }

        protected override void addProperties()
        {
            isLocked = property<bool>("Is Locked");
            lockState = property<string>("Lock State");
            lastEvent = property<LockEvent>("Last Event");
        }

        protected override void addActions()
        {
            action("Lock", "Lock", (a) => { device.setLock(); Update(); });
            action("Unlock", "Unlock", (a) => { device.setUnlock(); Update(); });
        }

        protected override void addEvents()
        {
            locked = trigger("Locked", "Locked");
            unlocked = trigger("Unlocked", "Unlocked");
            foreach (string user in device.users) trigger(user, user);
        }

        protected override void refresh()
        {
            bool l = device.isLocked;
            isLocked.Value = l;
            lockState.Value = l ? "Locked" : "Unlocked";
            if (shown == l) return;
            lastEvent.Value = new LockEvent(l ? LockEventType.Locked : LockEventType.Unlocked, device.lastUser);
            if (shown.HasValue) (l ? locked : unlocked)?.Trigger();
            shown = l;
        }
    }
}
