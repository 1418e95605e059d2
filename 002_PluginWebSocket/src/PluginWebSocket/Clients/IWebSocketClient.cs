/*
 * Declares the contract a web socket client exposes: connection state, close settings and
 * keep-alive configuration, events for received text, bytes, close frames, connection changes,
 * receive completion, errors and disposal, and operations to abort, close, send and start or
 * cancel receiving. Most state properties have an Async counterpart with an optional token, and
 * send overloads accept either byte arrays or strings.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using PluginWebSocket.Clients.Common;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Clients
{
	public interface IWebSocketClient : IDisposable
	{
		WebSocketCloseMode CloseMode { get; set; }
		/// <summary>
		/// WebSocketClientWithUri implements this explicitly by returning the WebSocketUri given to
		/// its constructors.
		/// </summary>
		WebSocketUri? Uri { get; }
		bool ReceivesData { get; }
		ClientWebSocketOptions Options { get; }
		WebSocketCloseStatus? CloseStatus { get; }
		string CloseStatusDescription { get; }
		WebSocketState State { get; }
		string SubProtocol { get; }
		IKeepAliveConfigurator KeepAliveConfigurator { get; }

		event EventHandler<MessageReceivedEventArgs> MessageReceived;
		event EventHandler<BytesReceivedEventArgs> BytesReceived;
		event EventHandler<CloseReceivedEventArgs> CloseReceived;
		event EventHandler<ConnectionClosedEventArgs> ConnectionClosed;
		event EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
		event EventHandler<ReceiveDataCompletedEventArgs> ReceiveDataCompleted;
		event EventHandler<ErrorEventArgs> Error;
		event EventHandler Disposed;

		Task AbortAsync(CancellationToken cancellationToken);
		Task AbortAsync();

		Task CloseAsync(WebSocketCloseStatus closeStatus, string closeStatusDescription, CancellationToken cancellationToken);
		Task CloseAsync(WebSocketCloseStatus closeStatus, string closeStatusDescription);

		/// <summary>
		/// This overload takes two tokens, one named for waiting on a lock and one for the send
		/// itself; the shorter overloads take one token or none.
		/// </summary>
		Task SendDataAsync(byte[] bytes, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken);
		Task SendDataAsync(byte[] bytes, CancellationToken cancellationToken);
		Task SendDataAsync(byte[] bytes);
		Task SendDataAsync(string message, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken);
		Task SendDataAsync(string message, CancellationToken cancellationToken);
		Task SendDataAsync(string message);

		/// <summary>
		/// ReceiveData returns nothing, so within this interface received data surfaces only
		/// through the receive-related events above.
		/// </summary>
		void ReceiveData(int receiveBufferSize, CancellationToken cancellationToken);
		void ReceiveData(int receiveBufferSize);
		void ReceiveData(CancellationToken cancellationToken);
		void ReceiveData();
		void CancelReceiveData();

		Task<bool> ReceivesDataAsync(CancellationToken cancellationToken);
		Task<bool> ReceivesDataAsync();
		Task<ClientWebSocketOptions> OptionsAsync(CancellationToken cancellationToken);
		Task<ClientWebSocketOptions> OptionsAsync();
		Task<WebSocketCloseStatus?> CloseStatusAsync(CancellationToken cancellationToken);
		Task<WebSocketCloseStatus?> CloseStatusAsync();
		Task<string> CloseStatusDescriptionAsync(CancellationToken cancellationToken);
		Task<string> CloseStatusDescriptionAsync();
		Task<WebSocketState> StateAsync(CancellationToken cancellationToken);
		Task<WebSocketState> StateAsync();
		Task<string> SubProtocolAsync(CancellationToken cancellationToken);
		Task<string> SubProtocolAsync();

		/// <summary>
		/// CheckAlive is synchronous and returns a bool, with an optional token like the other
		/// pairs.
		/// </summary>
		bool CheckAlive(CancellationToken cancellationToken);
		bool CheckAlive();

		bool IsDisposed { get; }
	}
}
