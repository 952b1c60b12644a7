/*
 * An open/close/stop device that reports where it is in its travel: a move state and, when
 * hasPosition, a position. Its commands are the driver's: a hub's subclass sends them to the
 * device; a device that only reports leaves them as they are.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        public bool hasPosition { get; set; }
        public SOLNOTECMoveState state { get; set; }

        public virtual void setOpen() {}
        public virtual void setClose() {}
        public virtual void setStop() {}
    }
}
