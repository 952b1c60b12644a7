/*
 * A lock: locked or not, the users it knows (each gets its own event) and the user of the last
 * operation. setLock and setUnlock are the driver's: a hub's subclass sends them to the lock.
 */
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECLockDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        public bool isLocked { get; set; }
        public List<string> users { get; } = new List<string>();
        public string lastUser { get; set; }

        public virtual void setLock() {}
        public virtual void setUnlock() {}
    }
}
