/*
 * A media player: power (isOn), playing, volume and mute, and what it plays. The commands are the
 * driver's: a hub's subclass sends them to the player and reports the new state.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECMediaPlayerDevice : SOLNOTECBaseDevice
    {
        public bool isPlaying { get; set; }
        public bool isMuted { get; set; }
        /// <summary>
        /// 0 to 1.
        /// </summary>
        public double volume { get; set; }
        public string title { get; set; } = string.Empty;
        public string artist { get; set; } = string.Empty;
        public string source { get; set; } = string.Empty;

        public virtual void setPower(bool on) {}
        public virtual void play() {}
        public virtual void pause() {}
        public virtual void stop() {}
        public virtual void next() {}
        public virtual void previous() {}
        /// <param name="value">0 to 1.</param>
        public virtual void setVolume(double value) {}
        public virtual void setMute(bool muted) {}
    }
}
