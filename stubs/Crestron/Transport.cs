/*
 * Stand-in for the host SDK's transport channel: the host hands a serial driver's controller a
 * transport (its port); the driver's channel sends through it under the channel id it was given and
 * raises DataReceived with what the transport receives.
 */
using System;
using Crestron.DeviceDrivers.SDK.Events;

namespace Crestron.DeviceDrivers.SDK.Events
{
    public class GenericEventArgs<T> : EventArgs
    {
        public T Data { get; }

        public GenericEventArgs(T data)
        {
            Data = data;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>What the host's side of a transport offers: sending on a channel and received data.</summary>
    public interface IDriverEntityTransport
    {
        void Send(string channelId, string payload);
        event EventHandler<GenericEventArgs<string>> DataReceived;
    }

    public class DriverEntityTransportTxChannel
    {
        private readonly object _lock = new object();
        private IDriverEntityTransport _transport;
        private string _channelId;

        public event EventHandler<GenericEventArgs<string>> DataReceived;

        public void SetChannelId(string channelId)
        {
            lock (_lock) { _channelId = channelId; }
        }

        /// <summary>Throws when the host has not handed in a transport.</summary>
        public void Send(string payload)
        {
            IDriverEntityTransport transport; string channel;
            lock (_lock) { transport = _transport; channel = _channelId; }
            if (transport == null) throw new InvalidOperationException("no transport is set for channel " + channel);
            transport.Send(channel, payload);
        }

        public void SetTransportImplementation(IDriverEntityTransport transport)
        {
            lock (_lock)
            {
                if (_transport != null) _transport.DataReceived -= received;
                _transport = transport;
                if (_transport != null) _transport.DataReceived += received;
            }
        }

        public void UnsetTransportImplementation(IDriverEntityTransport transport)
        {
            lock (_lock)
            {
                if (_transport == null || !ReferenceEquals(_transport, transport)) return;
                _transport.DataReceived -= received;
                _transport = null;
            }
        }

        private void received(object sender, GenericEventArgs<string> e)
        {
            DataReceived?.Invoke(this, e);
        }
    }
}
