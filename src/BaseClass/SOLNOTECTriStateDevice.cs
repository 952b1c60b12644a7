/*
 * An open/close/stop device that reports where it is in its travel: a move state and, when
 * hasPosition, a position.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECTriStateDevice : SOLNOTECBaseDeviceOpenCloseStop
    {
        public bool hasPosition { get; set; }
        public SOLNOTECMoveState state { get; set; }
    }
}
