/*
 * Mirrors the constructor chain of HttpMultiWebSocketServer over the SingleWebSocketServer base,
 * and adds the factory both HTTP servers use to make clients. IsClientOpen answers, for the base,
 * whether a client's socket state is Open. CreateClient builds a client tagged with the server's
 * current URI, choosing the diagnostic variant when a writer is supplied.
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

    public class HttpSingleWebSocketServer : SingleWebSocketServer<HttpConfiguration, HttpRequest, HttpConnection, WebSocket, WebSocketClientWithUri>, IHttpWebSocketServer
    {
        #region Constructors
        public HttpSingleWebSocketServer(Servers.Base.Communication.IListener<HttpConfiguration, HttpRequest, HttpConnection, WebSocket> listener) : base(listener)
        { }

        internal HttpSingleWebSocketServer(WebSocketProtocol protocol, IPAddress address, UInt16 port, Range<UInt16> portRange, Boolean randomPort) : this(new Protocols.Http.Communication.HttpListener(protocol, address, port, portRange, randomPort))
        { }

        /// <summary>
        /// Uses the URI's port as given and turns random port selection off, while the IANA port
        /// range is still passed along.
        /// </summary>
        public HttpSingleWebSocketServer(WebSocketUri uri) : this(uri.Protocol, uri.Address, uri.Port, IANA.PortRange, false)
        { }

        internal HttpSingleWebSocketServer(WebSocketProtocol protocol, IPAddress address, Range<UInt16> portRange, Boolean randomPort = true) : this(protocol, address, port: 0, portRange, randomPort)
        { }

        internal HttpSingleWebSocketServer(WebSocketProtocol protocol, String address, Range<UInt16> portRange, Boolean randomPort = true) : this(protocol, IPAddress.Parse(address), portRange, randomPort)
        { }

        public HttpSingleWebSocketServer(WebSocketProtocol protocol, IPAddress address, Boolean randomPort = true) : this(protocol, address, port: 0, IANA.PortRange, randomPort)
        { }

        public HttpSingleWebSocketServer(WebSocketProtocol protocol, String address, Boolean randomPort = true) : this(protocol, IPAddress.Parse(address), randomPort)
        { }
        #endregion

        #region Functions
        protected override bool IsClientOpen(WebSocketClientWithUri client)
        {
            if (client is null)
            {
                throw new System.ArgumentNullException(nameof(client));
            }

            // Any state other than Open, including Connecting, CloseSent or CloseReceived, counts
            // as not open.
            return client.State == WebSocketState.Open;
        }

        protected override WebSocketClientWithUri CreateClient(WebSocket webSocket, TextWriter writer)
            => HttpWebSocketServer.CreateClient(webSocket, Configuration.Uri, writer);
        #endregion
    }

    /// <summary>
    /// Shared by both HTTP servers so that they make clients the same way.
    /// </summary>
    internal static class HttpWebSocketServer
    {
        public static WebSocketClientWithUri CreateClient(WebSocket webSocket, WebSocketUri uri, TextWriter writer)
        {
            // A non-null writer selects the diagnostic client, which is handed the writer. With a
            // null writer the plain client is made and no writer is kept.
            if (!(writer is null))
            {
                return new DiagnosticWebSocketClientWithUri(webSocket, uri, writer);
            }
            else
            {
                return new WebSocketClientWithUri(webSocket, uri);
            }
        }
    }
}
