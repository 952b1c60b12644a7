/*
 * A window covering: position and tilt as fractions from 0 (closed) to 1 (open), the features it
 * offers, and the commands a hub driver's subclass carries out.
 */
namespace SOLNOTEC.BaseClass
{
    public abstract class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
    {
        public SOLNOTECCoverCat Category { get; set; }
        public bool hasTilt { get; set; }
        public bool hasTransition { get; set; }
        public bool hasFavorite { get; set; }
        public bool hasSaveFavorite { get; set; }
        public bool hasJog { get; set; }
        public double position { get; set; }
        public double tilt { get; set; }
        /// <summary>
        /// The device's own position range.
        /// </summary>
        public SOLNOTECScale positionScale { get; } = new SOLNOTECScale();

        public bool isMoving { get { return state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing || state == SOLNOTECMoveState.moving; } }

        protected SOLNOTECCoverDevice() {}

        public abstract override void setOpen();
        public abstract override void setClose();
        public abstract override void setStop();
        /// <param name="value">0 (closed) to 1 (open).</param>
        public abstract void setPosition(double value);
        /// <param name="value">0 to 1.</param>
        public abstract void setTiltPosition(double value);
        public abstract void setTiltOpen();
        public abstract void setTiltClose();
        public abstract void setFavorite();
        public abstract void saveFavorite();
        public abstract void setJogOpen();
        public abstract void setJogClose();
    }
}
