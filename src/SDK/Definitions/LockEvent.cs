/*
 * Declares the lock:Event record, which pairs an event type with the id of the associated user.
 * Both values are fixed at construction.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions {
    /// <summary>
    /// The event has occurred to the lock device on the local Crestron network.
    /// </summary>
    [EntityDataType(Id = "lock" + ":" + "Event")]
    public class LockEvent {
        [EntityProperty] public LockEventType                   EventType                         { get; private set; }
        /// <summary>
        /// Stored exactly as the constructor receives it, including null.
        /// </summary>
        [EntityProperty] public string                          AssociatedUserId                  { get; private set; }

        public LockEvent(LockEventType eventType, string associatedUserId) {
            EventType           = eventType;
            AssociatedUserId    = associatedUserId;
        }
    }
}

namespace SOLNOTEC.SDK.Definitions {
    public enum LockEventType {
        Locked,
        Unlocked
    }
}
