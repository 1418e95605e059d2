/*
 * Carries the settings a WebSocket HTTP listener was built with (the listener itself, its
 * protocol, its bind address and its allowed port range) and turns them into a WebSocketUri. Port
 * is not stored but read from the listener on every access, so Uri reflects the port the listener
 * reports at that moment.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PluginWebSocket.Servers.Protocols.Http.Communication
{
    using Internals.Limits;
    using Servers.Base.Communication;

    /// <summary>
    /// Being a struct, default(HttpConfiguration) bypasses the constructor and leaves _listener and
    /// Address null.
    /// </summary>
    public struct HttpConfiguration : IConfiguration
    {
        #region Constants
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const String ErrorInvalidConfiguration = "Invalid HTTP configuration.";
        #endregion

        #region Fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly HttpListener _listener;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly WebSocketProtocol _protocol;
        #endregion

        #region Properties
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal UInt16 Port
        {
            get
            {
                // Only a default-initialised value reaches here, since the constructor rejects a
                // null listener.
                if (_listener is null)
                {
                    throw new InvalidOperationException(ErrorInvalidConfiguration);
                }

                return _listener.Port;
            }
        }

        internal Range<UInt16> PortRange { get; set; }

        public Boolean RandomPort { get; set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal IPAddress Address { get; }

        public WebSocketUri Uri => new WebSocketUri(_protocol, Address, Port);
        #endregion

        #region Constructors
        internal HttpConfiguration(HttpListener listener, WebSocketProtocol protocol, IPAddress address, Range<UInt16> portRange, Boolean randomPort)
        {
            _listener = listener ?? throw new ArgumentNullException(nameof(listener));
            _protocol = protocol;
            Address = address ?? throw new ArgumentNullException(nameof(address));

            // A minimum of zero is accepted only when it is marked exclusive, so zero itself can
            // never be a permitted port.
            if (portRange.Minimum == 0 && !portRange.RangeModes.HasFlag(RangeModes.ExclusiveMinimum))
            {
                throw new ArgumentOutOfRangeException(nameof(portRange), portRange.Minimum, "Index was out of range. Minimum must be greater than zero.");
            }

            PortRange = portRange;

            RandomPort = randomPort;
        }
        #endregion
    }
}
