/*
 * An outlet's "Use as Light" choice, handed to its platform's power relays: a relay chosen there is
 * paired as a light from then on, and unchoosing it turns the light back into the outlet (see
 * CPLLCSDKPlatform.setRelayAsPower). Link and every update hand the last choice again, which the
 * platform ignores while it is unchanged.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class NetDynamics : IDisposable
    {
        public NetDynamics(CPLLCSDKPlatformExtension outlet, SOLNOTECRelayDevice relay)
        {
            _outlet = outlet;
            _relay = relay;
        }

        private readonly CPLLCSDKPlatformExtension _outlet;
        private readonly SOLNOTECRelayDevice _relay;
        private Action<string> _console;
        private Action<string, Exception> _exception;
        private bool? _dynamic;
        private volatile bool _disposed;

        public void doAll(Action<string> console, Action<string, Exception> exception)
        {
            _console = console;
            _exception = exception;
            update();
        }

        public void setDynamic(bool dynamic)
        {
            _console?.Invoke($"NetDynamics.setDynamic {_relay.Name} {dynamic}");
            _dynamic = dynamic;
            update();
        }

        public void update()
        {
            bool? dynamic = _dynamic;
            if (_disposed || !dynamic.HasValue)
                return;
            try
            {
                _outlet.Owner.setRelayAsPower(_relay, dynamic.Value);
            }
            catch (Exception e)
            {
                _exception?.Invoke("NetDynamics.update", e);
            }
        }

        public void Dispose()
        {
            _disposed = true;
        }
    }
}
