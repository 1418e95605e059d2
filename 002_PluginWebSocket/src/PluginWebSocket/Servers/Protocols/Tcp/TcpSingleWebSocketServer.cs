/*
 * Serves WebSocket connections that arrive over TCP, passing connection handling to the
 * SingleWebSocketServer base, which checks clients through IsClientOpen. Each convenience
 * constructor resolves its arguments down to a TcpListener; the address-only overloads pass port
 * 0. When a connection needs its security settings, ISecurable.Secure raises SecureConnection and
 * returns whatever configuration the handlers placed on the event args. CreateClient passes each
 * accepted TcpClient to TcpWebSocketServer.ConvertClient together with the configured URI and the
 * optional diagnostics writer.
 */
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
    ///     Provides a WebSocket server for incoming TCP requests which supports only one (at a time)
    ///     WebSocket connection.
    /// </summary>
    /// <seealso cref="TcpMultiWebSocketServer"/>
    public class TcpSingleWebSocketServer : SingleWebSocketServer<TcpConfiguration,
                                                                  TcpRequest,
                                                                  TcpConnection,
                                                                  TcpClient,
                                                                  WebSocketClientWithUri>,
                                            ITcpWebSocketServer
    {
        /// <inheritdoc cref="TcpMultiWebSocketServer.SecureConnection"/>
        public event EventHandler<SecureConnectionEventArgs> SecureConnection;


        /// <inheritdoc/>
        public TcpSingleWebSocketServer(IListener<TcpConfiguration,
                                                   TcpRequest,
                                                   TcpConnection,
                                                   TcpClient> listener)
                                                   : base(listener)
        {
        }

        /// <inheritdoc cref="TcpMultiWebSocketServer(WebSocketProtocol, IPAddress, ushort)"/>
        public TcpSingleWebSocketServer(WebSocketProtocol protocol,
                                        IPAddress address,
                                        ushort port)
            : this(new TcpListener(protocol, address, port))
        {
        }

        /// <inheritdoc cref="TcpMultiWebSocketServer(WebSocketUri)"/>
        public TcpSingleWebSocketServer(WebSocketUri uri)
            : this(uri.Protocol,
                   uri.Address,
                   uri.Port)
        {
        }

        /// <inheritdoc cref="TcpMultiWebSocketServer(WebSocketProtocol, IPAddress)"/>
        public TcpSingleWebSocketServer(WebSocketProtocol protocol,
                                        IPAddress address)
            : this(protocol,
                   address,
                   0)
        {
        }

        /// <inheritdoc cref="TcpMultiWebSocketServer(WebSocketProtocol, string)"/>
        public TcpSingleWebSocketServer(WebSocketProtocol protocol,
                                        string address)
            : this(protocol,
                   IPAddress.Parse(address))
        {
        }


        /// <inheritdoc/>
        SslConfiguration ISecurable.Secure()
        {
            // A new args object is made for each request, so a configuration set for one
            // connection never carries over to the next.
            var e = new SecureConnectionEventArgs();
            // If no handler is attached, the args come back untouched, so the result is whatever
            // they hold by default.
            SecureConnection?.Invoke(this, e);

            // With several handlers attached, they run in subscription order, so the value set by
            // the last handler is the one returned.
            return e.Configuration;
        }


        /// <inheritdoc/>
        protected override bool IsClientOpen(WebSocketClientWithUri client)
        {
            // A null client is reported as an argument error rather than treated as a closed
            // connection.
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            // Only Open counts as open; Connecting, CloseSent, CloseReceived, Closed, Aborted and
            // None all return false.
            return client.State == System.Net.WebSockets.WebSocketState.Open;
        }

        /// <inheritdoc/>
        /// <inheritdoc cref="TcpWebSocketServer.ConvertClient(TcpClient, WebSocketUri, TextWriter)"/>
        protected override WebSocketClientWithUri CreateClient(TcpClient webSocket, TextWriter writer) => TcpWebSocketServer.ConvertClient(webSocket, Configuration.Uri, writer);
    }
}
