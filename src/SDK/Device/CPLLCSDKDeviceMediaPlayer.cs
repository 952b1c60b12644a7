/*
 * The page of a media player: buttons Play, Pause, Stop, Previous and Next (each also a host
 * command of that id), switches "Power" and "Mute" and a slider "Volume" (0..100) the host sets,
 * and "Now Playing" (title - artist, source). The tile shows Off, Playing or Stopped. Events
 * "Started" and "Stopped" fire when playing starts and ends.
 */
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Builds the player's controls once in the constructor and hands them to the base page, which
    /// calls addProperties, addEvents and linkControls at the right stages. linkControls routes
    /// each press or host-set value to the player's own method through the base page's command
    /// handling. refresh reads the player back into the controls, the "Now Playing" text and the
    /// tile, and compares the playing state with the last one shown to decide whether an event
    /// fires.
    /// </summary>
    public class CPLLCSDKDeviceMediaPlayer : CPLLCSDKDevicePage, IDisposable
    {
        public CPLLCSDKDeviceMediaPlayer(ICPLLCOwner owner, SOLNOTECMediaPlayerDevice device) : base(owner, device, "MediaPlayer")
        {
            this.device = device;
            // Without a page, button returns null, so these five fields stay null; linkButton and
            // buttonUI then skip them.
            play = transport("Play");
            pause = transport("Pause");
            stop = transport("Stop");
            previous = transport("Previous");
            next = transport("Next");
            power = control(new CPLLCSDKExtensionUIToggleSwitch(owner, "Power"));
            mute = control(new CPLLCSDKExtensionUIToggleSwitch(owner, "Mute"));
            volume = control(new CPLLCSDKExtensionUIToggleSlider<long>(owner, "Volume"));
        }

        private readonly SOLNOTECMediaPlayerDevice device;
        private readonly CPLLCSDKExtensionUIButton play, pause, stop, previous, next;
        private readonly CPLLCSDKExtensionUIToggleSwitch power, mute;
        private readonly CPLLCSDKExtensionUIToggleSlider<long> volume;
        private SOLNOTECProperty<string> nowPlaying;
        private SOLNOTECEvent started, stopped;
        private bool? shown;

        private CPLLCSDKExtensionUIButton transport(string id)
        {
            // The icon name follows the id, e.g. "Previous" gives "icon-previous".
            return button(new CPLLCSDKUIXButton { icon = "icon-" + id.ToLowerInvariant(), text = id, active = true }, id);
        }

        protected override void addProperties()
        {
            nowPlaying = property<string>("Now Playing");
        }

        protected override void addEvents()
        {
            started = trigger("Started", "Started Playing");
            stopped = trigger("Stopped", "Stopped Playing");
        }

        protected override void linkControls()
        {
            linkButton(play, device.play);
            linkButton(pause, device.pause);
            linkButton(stop, device.stop);
            linkButton(previous, device.previous);
            linkButton(next, device.next);
            linkValue(power, "Power", device.setPower);
            linkValue(mute, "Mute", device.setMute);
            linkValue(volume, "Volume", (v) => device.setVolume(fraction(v)));
        }

        protected override string controlsUI(int indent)
        {
            return CPLLCSDKUIX.uiControlGroupBegin(indent)
                + lineUI("ToggleSwitch", "Power", CPLLCSDKUIX.uiLabel("Tile Title") + CPLLCSDKUIX.uiToggleValue("Power"), indent + 3)
                + lineUI("Label", "NowPlaying", CPLLCSDKUIX.uiLabel("Now Playing"), indent + 3)
                + buttonsUI(indent + 3, previous, play, pause, stop, next)
                + lineUI("Slider", "Volume", CPLLCSDKUIX.uiSliderValue("Volume"), indent + 3)
                + lineUI("ToggleSwitch", "Mute", CPLLCSDKUIX.uiToggleValue("Mute"), indent + 3)
                + CPLLCSDKUIX.uiControlGroupEnd(indent);
        }

        protected override void refresh()
        {
            // A player reporting isPlaying while powered off counts as not playing, so switching
            // power off also fires "Stopped".
            bool playing = device.isOn && device.isPlaying;
            power.setValue(device.isOn);
            mute.setValue(device.isMuted);
            volume.setValue(percent(device.volume));
            // Empty parts are dropped before joining, e.g. title "Song" with no artist gives
            // "Song", not "Song - ".
            string what = string.Join(" - ", new[] { device.title, device.artist }.Where(t => !string.IsNullOrEmpty(t)));
            // Source appears in brackets only beside other text: "Song - Artist" with source
            // "Radio" gives "Song - Artist (Radio)", and with neither title nor artist it gives
            // "Radio".
            nowPlaying.Value = string.IsNullOrEmpty(device.source) ? what : string.IsNullOrEmpty(what) ? device.source : $"{what} ({device.source})";
            show(device.isOn ? settings.iconOpen : settings.iconClose, !device.isOn ? "Off" : (playing ? "Playing" : "Stopped"));
            // shown is null on the first refresh, so the initial state fires nothing; with events
            // off, started and stopped are null and nothing fires.
            if (shown.HasValue && (shown != playing)) (playing ? started : stopped)?.Trigger();
            shown = playing;
        }
    }
}
