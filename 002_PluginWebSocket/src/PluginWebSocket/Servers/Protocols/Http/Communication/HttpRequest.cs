/*
 * Wraps one HttpListenerContext taken from the listener as the HTTP form of the server's request
 * type. Its properties forward to the context's HttpListenerRequest on every access, and
 * IsWebSocketRequest overrides the base to report whether an upgrade is asked for. The two
 * protected overrides carry out the WebSocket handshake through the context and wrap the resulting
 * HttpListenerWebSocketContext in an HttpConnection.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Tasks;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Servers.Protocols.Http.Communication
{
	public sealed class HttpRequest : Request<HttpListenerWebSocketContext, HttpConnection, WebSocket>
	{
		private readonly HttpListenerContext _context;
		
		/// <summary>
		/// Read from the context each time rather than stored, so the object keeps a single field.
		/// </summary>
		private HttpListenerRequest Request => this._context.Request;

		#region Properties
		
		public bool IsSecureConnection => this.Request.IsSecureConnection;
		public string UserHostAddress => this.Request.UserHostAddress;
		public string UserAgent => this.Request.UserAgent;
		public Uri UrlReferrer => this.Request.UrlReferrer;
		public Uri Url => this.Request.Url;
		public TransportContext TransportContext => this.Request.TransportContext;
		public string ServiceName => this.Request.ServiceName;
		public Guid RequestTraceIdentifier => this.Request.RequestTraceIdentifier;
		public IPEndPoint RemoteEndPoint => this.Request.RemoteEndPoint;
		public string RawUrl => this.Request.RawUrl;
		public NameValueCollection QueryString => this.Request.QueryString;
		public Version ProtocolVersion => this.Request.ProtocolVersion;
		public IPEndPoint LocalEndPoint => this.Request.LocalEndPoint;
		public bool KeepAlive => this.Request.KeepAlive;
		/// <summary>
		/// The only property that overrides the base class; the others are additions specific to
		/// HTTP.
		/// </summary>
		public override bool IsWebSocketRequest => this.Request.IsWebSocketRequest;
		public string UserHostName => this.Request.UserHostName;
		public string[] UserLanguages => this.Request.UserLanguages;
		public bool IsAuthenticated => this.Request.IsAuthenticated;
		public Stream InputStream => this.Request.InputStream;
		public string HttpMethod => this.Request.HttpMethod;
		public NameValueCollection Headers => this.Request.Headers;
		public bool HasEntityBody => this.Request.HasEntityBody;
		public CookieCollection Cookies => this.Request.Cookies;
		public string ContentType => this.Request.ContentType;
		public long ContentLength64 => this.Request.ContentLength64;
		public Encoding ContentEncoding => this.Request.ContentEncoding;
		public int ClientCertificateError => this.Request.ClientCertificateError;
		public string[] AcceptTypes => this.Request.AcceptTypes;
		public bool IsLocal => this.Request.IsLocal;

		#endregion
		
		#region Communication
		
		protected override Task<HttpListenerWebSocketContext> AcceptWebSocketAsync(string subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval)
		{
			// Passes subprotocol, buffer size and keep-alive interval straight to
			// HttpListenerContext.AcceptWebSocketAsync, which performs the upgrade handshake.
			return this._context.AcceptWebSocketAsync(subProtocol, receiveBufferSize, keepAliveInterval);
		}
		
		protected override HttpConnection ConvertContext(HttpListenerWebSocketContext asyncConnection)
		{
			// Each accepted context gets its own HttpConnection wrapper.
			return new HttpConnection(asyncConnection);
		}
		
		#endregion
		
		#region Miscellaneous
		
		internal HttpRequest(HttpListenerContext context)
		{
			// Created by HttpListener.EndRetrieveRequest; a null context is refused here, so every
			// forwarding member can dereference it.
			this._context = context ?? throw new ArgumentNullException(nameof(context));
		}
		
		/// <summary>
		/// The client certificate members forward to HttpListenerRequest in synchronous, task-based
		/// and Begin/End forms; EndGetClientCertificate expects the IAsyncResult returned by
		/// BeginGetClientCertificate.
		/// </summary>
		public IAsyncResult BeginGetClientCertificate(AsyncCallback requestCallback, object state)
		{
			return this.Request.BeginGetClientCertificate(requestCallback, state);
		}
		public X509Certificate2 EndGetClientCertificate(IAsyncResult asyncResult)
		{
			return this.Request.EndGetClientCertificate(asyncResult);
		}
		public X509Certificate2 GetClientCertificate()
		{
			return this.Request.GetClientCertificate();
		}
		public Task<X509Certificate2> GetClientCertificateAsync()
		{
			return this.Request.GetClientCertificateAsync();
		}
		
		#endregion
	}
}
