using System;
using System.IO;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Servers.Base
{
	/// <summary>
	/// Base for servers that attach a text writer to each accepted WebSocket before wrapping it in
	/// a client object and announcing it through ClientConnected.
	/// </summary>
	public abstract class NWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket, TWebSocketClient> : WebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket>, INWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocketClient>
	where TConfiguration :  Communication.IConfiguration
	where TRequest       :  Communication.IRequest<TConnection, TWebSocket>
	where TConnection    :  Communication.IConnection<TWebSocket>
	{
		#region Properties

		/// <summary>
		/// Creates a WebSocket client instance with the specified WebSocket and text stream writer.
		/// </summary>
		/// <param name="webSocket">The created WebSocket.</param>
		/// <param name="writer">The created text stream writer.</param>
		/// <returns>The created client instance.</returns>
		protected abstract TWebSocketClient CreateClient(TWebSocket webSocket, TextWriter writer);

		#endregion
		
		#region Events

		/// <summary>
		/// Occurs before a WebSocket client is created, allowing a text writer to be supplied for it.
		/// </summary>
		public event EventHandler<CreateWriterEventArgs<TWebSocket>> CreateWriter;
		
		/// <summary>
		/// Occurs when a WebSocket client is connected.
		/// </summary>
		public event EventHandler<ClientConnectedEventArgs<TWebSocketClient>> ClientConnected;
		
		#endregion

		#region Miscellaneous
		
		/// <summary>
		/// The listener is handed straight to the base server.
		/// </summary>
		protected NWebSocketServer(IListener<TConfiguration, TRequest, TConnection, TWebSocket> listener) : base(listener)
		{ }
		
		#endregion

		#region Operations
		
		/// <summary>
		/// Connects a new WebSocket client using the specified WebSocket instance.
		/// </summary>
		/// <param name="webSocket">The WebSocket instance to use.</param>
		/// <returns>The created WebSocket client instance.</returns>
		protected TWebSocketClient ConnectClient(TWebSocket webSocket)
		{
			// CreateWriter must run before CreateClient so that a handler can set e.Writer.
			// Whatever e.Writer holds after all handlers run is what the client receives.
			CreateWriterEventArgs<TWebSocket> e = new CreateWriterEventArgs<TWebSocket>(webSocket);
			this.CreateWriter?.Invoke(this, e);
			
			TWebSocketClient client = this.CreateClient(webSocket, e.Writer);
			// Handlers run synchronously and see the fully built client. An exception from any
			// handler leaves ConnectClient without returning the client.
			this.ClientConnected?.Invoke(this, new ClientConnectedEventArgs<TWebSocketClient>(client));
			return client;
		}
		
		#endregion
	}
}
