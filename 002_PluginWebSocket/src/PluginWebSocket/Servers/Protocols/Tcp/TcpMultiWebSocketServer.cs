using System;
using System.IO;
using System.Net;
using PluginWebSocket.Clients;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Protocols.Tcp.Communication;
using PluginWebSocket.Servers.Protocols.Tcp.Communication.Security;

namespace PluginWebSocket.Servers.Protocols.Tcp
{
    /// <summary>
    ///     Provides a WebSocket server for incoming TCP requests which supports multiple (different)
    ///     WebSocket connections.
    /// </summary>
    public class TcpMultiWebSocketServer : MultiWebSocketServer<TcpConfiguration,
                                                                TcpRequest,
                                                                TcpConnection,
                                                                TcpClient,
                                                                WebSocketClientWithUri>,
                                           ITcpWebSocketServer
    {
        /// <summary>
        ///     Occurs when a connection requests its security configuration.
        /// </summary>
        public event EventHandler<SecureConnectionEventArgs> SecureConnection;


        /// <inheritdoc/>
        public TcpMultiWebSocketServer(IListener<TcpConfiguration, TcpRequest, TcpConnection, TcpClient> listener) : base(listener)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpMultiWebSocketServer"/> class
        ///     using the specified listener for incoming connection attempts.
        /// </summary>
        /// <param name="protocol"><inheritdoc/></param>
        /// <param name="address"><inheritdoc/></param>
        /// <param name="port"><inheritdoc/></param>
        public TcpMultiWebSocketServer(WebSocketProtocol protocol,
                                       IPAddress address,
                                       ushort port)
                                       : this(new TcpListener(protocol, address, port))
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpMultiWebSocketServer"/> class
        ///     using the specified listener for incoming connection attempts.
        /// </summary>
        /// <param name="uri">
        ///     The WebSocket URI to listen on.
        /// </param>
        public TcpMultiWebSocketServer(WebSocketUri uri)
            : this(uri.Protocol,
                   uri.Address,
                   uri.Port)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpMultiWebSocketServer"/> class
        ///     using the specified listener for incoming connection attempts.
        /// </summary>
        /// <inheritdoc cref="TcpMultiWebSocketServer(WebSocketProtocol, IPAddress, ushort)"/>
        public TcpMultiWebSocketServer(WebSocketProtocol protocol,
                                       IPAddress address)
            : this(protocol,
                   address,
                   0)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="TcpMultiWebSocketServer"/> class
        ///     using the specified listener for incoming connection attempts.
        /// </summary>
        /// <param name="address">
        ///     A<see cref="string"/> that contains an IP address, in either dotted-quad or
        ///     colon-hexadecimal format.
        /// </param>
        /// <inheritdoc cref="TcpMultiWebSocketServer(WebSocketProtocol, IPAddress)"/>
        public TcpMultiWebSocketServer(WebSocketProtocol protocol,
                                       string address)
            : this(protocol,
                   IPAddress.Parse(address))
        {
        }


        /// <inheritdoc/>
        SslConfiguration ISecurable.Secure()
        {
            // Each call gets a fresh args object, so a configuration set by handlers for one
            // connection never carries over to the next request. TcpSingleWebSocketServer repeats
            // this logic, so keep both in step.
            var e = new SecureConnectionEventArgs();
            // The null-conditional reads the delegate once, so a handler removed on another thread
            // between the check and the call cannot cause a null dereference. With no subscribers
            // nothing runs. Several handlers run in subscription order on the same args object, so
            // the last one to assign Configuration wins.
            SecureConnection?.Invoke(this, e);

            // Whatever the handlers left is returned as is, including the args' initial value when
            // no handler assigned one. No default or validation is added here.
            return e.Configuration;
        }


        /// <summary>
        ///     Converts a <see cref="TcpClient"/> to <see cref="WebSocketClientWithUri"/> client.
        /// </summary>
        /// <param name="webSocket">
        ///     The <see cref="TcpClient"/> which will be converted to an
        ///     <see cref="WebSocketClientWithUri"/>.
        /// </param>
        /// <inheritdoc/>
        /// <inheritdoc cref="TcpWebSocketServer.ConvertClient(TcpClient, WebSocketUri, TextWriter)"/>
        protected override WebSocketClientWithUri CreateClient(TcpClient webSocket, TextWriter writer) => TcpWebSocketServer.ConvertClient(webSocket, Configuration.Uri, writer);
    }
}
