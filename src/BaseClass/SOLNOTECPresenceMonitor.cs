/*
 * Presence that drives a switch's relay: while connected, someone arriving turns the relay on and
 * everyone leaving turns it off; between changes the relay is left to the user. The hub driver
 * sets isPresent (and updates the switch); the user can disconnect the monitor in the switch's
 * setup.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECPresenceMonitor
    {
        public SOLNOTECPresenceMonitor(SOLNOTECRelayDevice relay)
        {
            Relay = relay;
        }

        public SOLNOTECRelayDevice Relay { get; }
        public bool isPresent { get; set; }
        public bool isConnected { get; private set; } = true;

        private Action<string> onConsole;
        private Action<string, Exception> onException;
        private bool? shown;

        /// <summary>
        /// The presence at link is where changes count from; it switches nothing.
        /// </summary>
        public void Link(Action<string> console, Action<string, Exception> exception)
        {
            onConsole = console;
            onException = exception;
            shown = isPresent;
            onConsole?.Invoke($"SOLNOTECPresenceMonitor.Link {Relay.Name} present {isPresent}");
        }

        public void connectMonitor(bool disconnected)
        {
            onConsole?.Invoke($"SOLNOTECPresenceMonitor.connectMonitor {Relay.Name} disconnected {disconnected}");
            isConnected = !disconnected;
            shown = isPresent;
        }

        public void updatePresence()
        {
            bool now = isPresent;
            bool changed = shown.HasValue && (shown.Value != now);
            shown = now;
            if (!changed || !isConnected)
                return;
            onConsole?.Invoke($"SOLNOTECPresenceMonitor.updatePresence {Relay.Name} present {now}");
            try
            {
                Relay.setOn(now);
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECPresenceMonitor.updatePresence", e);
            }
        }
    }
}
