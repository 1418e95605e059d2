using System.Diagnostics;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication
{
    /// <summary>
    /// Represents a tcp listener configuration.
    /// </summary>
    public struct TcpConfiguration : IConfiguration
    {
        /// <summary>
        /// Indicates that the listener configuration is invalid.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string ErrorInvalidConfiguration = "Invalid TCP configuration.";

        /// <summary>
        /// The TCP listener.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TcpListener _listener;

        /// <summary>
        /// The web socket protocol.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly WebSocketProtocol _protocol;
        
        /// <summary>
        /// Gets the web socket URI.
        /// </summary>
        public WebSocketUri Uri
        {
            get
            {
                if (_listener == null)
                {
                    throw new System.InvalidOperationException(ErrorInvalidConfiguration);
                }
                
                var endPoint = _listener.LocalEndpoint;
                if (endPoint == null)
                {
                    throw new System.InvalidOperationException("Local endpoint cannot be null.");
                }
                
                var endPointAsIPEndPoint = (System.Net.IPEndPoint)endPoint;
                return new WebSocketUri(_protocol, endPointAsIPEndPoint.Address, System.Convert.ToUInt16(endPointAsIPEndPoint.Port));
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpConfiguration"/> struct.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <param name="protocol">The web socket protocol.</param>
        /// <exception cref="System.ArgumentNullException">Thrown when the listener is null.</exception>
        internal TcpConfiguration(TcpListener listener, WebSocketProtocol protocol)
        {
            _listener = listener ?? throw new System.ArgumentNullException(nameof(listener));
            _protocol = protocol;
        }
    }
}
