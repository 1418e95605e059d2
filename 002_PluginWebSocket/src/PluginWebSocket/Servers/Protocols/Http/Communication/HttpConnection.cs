/*
 * Exposes the handshake details of one accepted WebSocket, such as cookies, headers, origin,
 * offered subprotocols, authentication and locality. Each value is read straight from the wrapped
 * HttpListenerWebSocketContext on every access rather than being stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;

namespace PluginWebSocket.Servers.Protocols.Http.Communication
{
    using Servers.Base.Communication;

    public sealed class HttpConnection : IConnection<WebSocket>
    {
        #region Fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly HttpListenerWebSocketContext _webSocketContext;
        #endregion

        #region Properties
        public CookieCollection CookieCollection => _webSocketContext.CookieCollection;

        public NameValueCollection Headers => _webSocketContext.Headers;

        public Boolean IsAuthenticated => _webSocketContext.IsAuthenticated;

        public Boolean IsLocal => _webSocketContext.IsLocal;

        public Boolean IsSecureConnection => _webSocketContext.IsSecureConnection;

        public String Origin => _webSocketContext.Origin;

        public Uri RequestUri => _webSocketContext.RequestUri;

        public String SecWebSocketKey => _webSocketContext.SecWebSocketKey;

        /// <summary>
        /// Lists the subprotocols the client offered, as the context parsed them.
        /// </summary>
        public IEnumerable<String> SecWebSocketProtocols => _webSocketContext.SecWebSocketProtocols;

        public String SecWebSocketVersion => _webSocketContext.SecWebSocketVersion;

        public IPrincipal User => _webSocketContext.User;

        /// <summary>
        /// This is implemented explicitly, so the WebSocket itself is reachable only through an
        /// IConnection&lt;WebSocket&gt; reference and not from the public surface of
        /// HttpConnection.
        /// </summary>
        WebSocket IConnection<WebSocket>.WebSocket => _webSocketContext.WebSocket;
        #endregion

        #region Constructors
        internal HttpConnection(HttpListenerWebSocketContext webSocketContext)
        {
            // Every property dereferences the context, so a null one is rejected here instead of
            // failing later on the first property access.
            _webSocketContext = webSocketContext ?? throw new ArgumentNullException(nameof(webSocketContext));
        }
        #endregion
    }
}
