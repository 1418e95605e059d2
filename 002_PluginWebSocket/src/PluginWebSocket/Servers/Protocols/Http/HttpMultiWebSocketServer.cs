/*
 * Plugs HTTP into the MultiWebSocketServer base by handing it an HttpListener-based listener, and
 * turns each accepted WebSocket into a client that carries the server's URI. The constructors
 * chain down to the one that creates the listener. String addresses go through IPAddress.Parse,
 * overloads without a port pass port 0 with random port selection on by default, and the URI
 * overload keeps the URI's own port with random selection off.
 */
using System;
using System.IO;
using System.Net;
using System.Net.WebSockets;

namespace PluginWebSocket.Servers.Protocols.Http
{
    using Clients;
    using Common;
    using Internals.Limits;
    using Servers.Base;
    using Servers.Protocols.Http.Communication;

    public class HttpMultiWebSocketServer : MultiWebSocketServer<HttpConfiguration, HttpRequest, HttpConnection, WebSocket, Clients.WebSocketClientWithUri>, IHttpWebSocketServer
    {
        #region Constructors
        public HttpMultiWebSocketServer(Servers.Base.Communication.IListener<HttpConfiguration, HttpRequest, HttpConnection, WebSocket> listener) : base(listener)
        { }

        internal HttpMultiWebSocketServer(WebSocketProtocol protocol, IPAddress address, UInt16 port, Range<UInt16> portRange, Boolean randomPort) : this(new Protocols.Http.Communication.HttpListener(protocol, address, port, portRange, randomPort))
        { }

        public HttpMultiWebSocketServer(WebSocketUri uri) : this(uri.Protocol, uri.Address, uri.Port, IANA.PortRange, false)
        { }

        internal HttpMultiWebSocketServer(WebSocketProtocol protocol, IPAddress address, Range<UInt16> portRange, Boolean randomPort = true) : this(protocol, address, port: 0, portRange, randomPort)
        { }

        /// <summary>
        /// IPAddress.Parse throws FormatException for text that is not an IP address, before any
        /// listener is created.
        /// </summary>
        internal HttpMultiWebSocketServer(WebSocketProtocol protocol, String address, Range<UInt16> portRange, Boolean randomPort = true) : this(protocol, IPAddress.Parse(address), portRange, randomPort)
        { }

        public HttpMultiWebSocketServer(WebSocketProtocol protocol, IPAddress address, Boolean randomPort = true) : this(protocol, address, port: 0, IANA.PortRange, randomPort)
        { }

        public HttpMultiWebSocketServer(WebSocketProtocol protocol, String address, Boolean randomPort = true) : this(protocol, IPAddress.Parse(address), randomPort)
        { }
        #endregion

        #region Functions
        /// <summary>
        /// Configuration.Uri is rebuilt on each call, so each client receives the URI with the port
        /// the listener reports when that client is created.
        /// </summary>
        protected override Clients.WebSocketClientWithUri CreateClient(WebSocket webSocket, TextWriter writer)
            => HttpWebSocketServer.CreateClient(webSocket, Configuration.Uri, writer);
        #endregion
    }
}
