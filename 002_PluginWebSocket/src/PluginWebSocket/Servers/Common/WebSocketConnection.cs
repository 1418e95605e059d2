/*
 * Exposes the handshake details of an accepted WebSocket connection by forwarding each property to
 * the wrapped WebSocketContext, so every access reads the context instead of a stored value.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Security.Principal;

namespace PluginWebSocket.Servers.Common
{
	public sealed class WebSocketConnection
	{
		/// <summary>
		/// The only field; an instance keeps no state of its own beyond this context.
		/// </summary>
		private readonly WebSocketContext _webSocketContext;
		
		#region Properties
		
		public CookieCollection CookieCollection => this._webSocketContext.CookieCollection;
		public NameValueCollection Headers => this._webSocketContext.Headers;
		public bool IsAuthenticated => this._webSocketContext.IsAuthenticated;
		public bool IsLocal => this._webSocketContext.IsLocal;
		public bool IsSecureConnection => this._webSocketContext.IsSecureConnection;
		public string Origin => this._webSocketContext.Origin;
		public Uri RequestUri => this._webSocketContext.RequestUri;
		public string SecWebSocketKey => this._webSocketContext.SecWebSocketKey;
		public IEnumerable<string> SecWebSocketProtocols => this._webSocketContext.SecWebSocketProtocols;
		public string SecWebSocketVersion => this._webSocketContext.SecWebSocketVersion;
		public IPrincipal User => this._webSocketContext.User;

		#endregion
		
		#region Miscellaneous
		
		internal WebSocketConnection(WebSocketContext webSocketContext)
		{
			// A null context is refused at construction, so the forwarding properties need no null
			// checks of their own.
			this._webSocketContext = webSocketContext ?? throw new ArgumentNullException(nameof(webSocketContext));
		}
		
		#endregion
	}
}
