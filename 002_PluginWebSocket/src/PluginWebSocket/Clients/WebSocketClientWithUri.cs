using System;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using PluginWebSocket.Clients.Extensions;
using Internals.Synchronization.Tasks.Extensions;

namespace PluginWebSocket.Clients
{
	/// <summary>
	/// Represents an instance of a <see cref="WebSocketClient" /> class that stores its <see cref="Uri" />.
	/// </summary>
	public class WebSocketClientWithUri : WebSocketClient, IWebSocketClient
	{
		/// <summary>
		/// Gets the <see cref="WebSocketUri" />, if one is stored; otherwise, <see langword="null" />.
		/// </summary>
		public WebSocketUri? Uri { get; }

		/// <summary>
		/// The explicit interface member forwards to the public property, so both always return the
		/// same value.
		/// </summary>
		WebSocketUri? IWebSocketClient.Uri => Uri;

		/// <summary>
		/// Initializes a new instance of the <see cref="WebSocketClientWithUri" /> class.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> that should be stored.</param>
		/// <param name="isServer">A <see cref="bool" /> value indicating whether the <paramref name="webSocket" /> was created on the server-side or not.</param>
		/// <param name="client">The optional client object that should be stored.</param>
		/// <param name="uri">The <see cref="WebSocketUri" /> that should be stored.</param>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">The state of <paramref name="webSocket" /> is not open.</exception>
		public WebSocketClientWithUri(WebSocket webSocket, bool isServer, object client, WebSocketUri uri)
			: base(webSocket, isServer, client)
		{
			// This check runs only after the base constructor has accepted the socket. A socket
			// that is not Open is rejected, so this overload never yields an instance around a
			// closed or connecting socket. The constructors that connect go through a different
			// base constructor and skip this check.
			if (webSocket.State != WebSocketState.Open)
				throw new WebSocketException(WebSocketError.InvalidState);

			// The uri is stored as given, without a null check, so Uri may be null even though the
			// socket is open.
			Uri = uri;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="WebSocketClientWithUri" /> class.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> that should be stored.</param>
		/// <param name="uri">The <see cref="WebSocketUri" /> that should be stored.</param>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">The state of <paramref name="webSocket" /> is not open.</exception>
		public WebSocketClientWithUri(WebSocket webSocket, WebSocketUri uri)
			: this(webSocket, false, null, uri) { }

		/// <summary>
		/// Initializes a new instance of the <see cref="WebSocketClientWithUri" /> class.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="cancellationToken">The <see cref="CancellationToken" /> that is used to cancel the connect operation.</param>
		/// <exception cref="WebSocketException">Connecting to the <see cref="WebSocket" /> failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public WebSocketClientWithUri(WebSocketUri uri, CancellationToken cancellationToken)
			: base(ConnectCore(uri, cancellationToken)) =>
			Uri = uri;

		/// <summary>
		/// Initializes a new instance of the <see cref="WebSocketClientWithUri" /> class.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <exception cref="WebSocketException">Connecting to the <see cref="WebSocket" /> failed.</exception>
		public WebSocketClientWithUri(WebSocketUri uri)
			: this(uri, CancellationToken.None) { }

		/// <summary>
		/// This is static because it runs inside the constructor initializer, before the instance
		/// exists. It blocks the calling thread until the connect finishes or fails.
		/// </summary>
		private static WebSocket ConnectCore(WebSocketUri uri, CancellationToken cancellationToken)
		{
			var webSocket = new ClientWebSocket();
			try
			{
				// Any exception thrown while waiting for the connect, including one raised for
				// cancellation, reaches the catch below.
				webSocket.ConnectAsync(uri, cancellationToken).WaitForCompletionAndCheckStatus(cancellationToken);
			}
			catch
			{
				// The socket never reaches a caller on failure, so it is disposed here before
				// rethrowing. The bare throw keeps the original stack trace.
				webSocket.Dispose();
				throw;
			}

			// Ownership of the connected socket passes to the base constructor.
			return webSocket;
		}

		/// <summary>
		/// This lets the overloads await a configured awaitable instead of the raw task. All four
		/// async overloads end up in the three-argument ConnectAsync.
		/// </summary>
		private static ConfiguredTaskAwaitable<WebSocketClientWithUri> ConnectAsyncCore(WebSocketUri uri, TextWriter writer, CancellationToken cancellationToken) =>
			ConnectAsync(uri, writer, cancellationToken).GetAwaitable();

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="writer">The <see cref="TextWriter" /> that should be used to diagnose messages.</param>
		/// <param name="cancellationToken">The <see cref="CancellationToken" /> that is used to cancel the connect operation.</param>
		/// <returns>A task of type <see cref="WebSocketClientWithUri" /> that returns the <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static async Task<WebSocketClientWithUri> ConnectAsync(WebSocketUri uri, TextWriter writer, CancellationToken cancellationToken)
		{
			// This method owns the socket until it is handed to the returned client. Every failure
			// before then disposes it.
			var webSocket = new ClientWebSocket();
			try
			{
				await webSocket.ConnectAsync(uri, cancellationToken).GetAwaitable();
			}
			catch
			{
				webSocket.Dispose();
				throw;
			}

			// A null writer selects the plain client, and any other writer selects the diagnostic
			// subclass. Both go through the constructor that requires the socket to still be Open.
			return writer == null
					? new WebSocketClientWithUri(webSocket, uri)
					: new DiagnosticWebSocketClientWithUri(webSocket, uri, writer);
		}

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="writer">The <see cref="TextWriter" /> that should be used to diagnose messages.</param>
		/// <returns>A task of type <see cref="WebSocketClientWithUri" /> that returns the <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		public static async Task<WebSocketClientWithUri> ConnectAsync(WebSocketUri uri, TextWriter writer) =>
			await ConnectAsyncCore(uri, writer, CancellationToken.None);

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="cancellationToken">The <see cref="CancellationToken" /> that is used to cancel the connect operation.</param>
		/// <returns>A task of type <see cref="WebSocketClientWithUri" /> that returns the <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static async Task<WebSocketClientWithUri> ConnectAsync(WebSocketUri uri, CancellationToken cancellationToken) =>
			await ConnectAsyncCore(uri, null, cancellationToken);

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <returns>A task of type <see cref="WebSocketClientWithUri" /> that returns the <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		public static async Task<WebSocketClientWithUri> ConnectAsync(WebSocketUri uri) =>
			await ConnectAsyncCore(uri, null, CancellationToken.None);

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="writer">The <see cref="TextWriter" /> that should be used to diagnose messages.</param>
		/// <param name="cancellationToken">The <see cref="CancellationToken" /> that is used to cancel the connect operation.</param>
		/// <returns>The <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static WebSocketClientWithUri Connect(WebSocketUri uri, TextWriter writer, CancellationToken cancellationToken)
		{
			// The synchronous overloads block on the async path rather than on ConnectCore.
			// Disposing the task is allowed here because it has completed by the time the using
			// block exits.
			using (Task<WebSocketClientWithUri> task = ConnectAsync(uri, writer, cancellationToken))
			{
				task.WaitForCompletionAndCheckStatus(cancellationToken);
				// The task has already finished, so Result returns at once without blocking.
				return task.Result;
			}
		}

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="writer">The <see cref="TextWriter" /> that should be used to diagnose messages.</param>
		/// <returns>The <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		public static WebSocketClientWithUri Connect(WebSocketUri uri, TextWriter writer) =>
			Connect(uri, writer, CancellationToken.None);

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <param name="cancellationToken">The <see cref="CancellationToken" /> that is used to cancel the connect operation.</param>
		/// <returns>The <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static WebSocketClientWithUri Connect(WebSocketUri uri, CancellationToken cancellationToken) =>
			Connect(uri, null, cancellationToken);

		/// <summary>
		/// Opens a <see cref="WebSocket" /> connection to a specific <paramref name="uri" />.
		/// </summary>
		/// <param name="uri">The <see cref="WebSocketUri" /> that is used to connect to.</param>
		/// <returns>The <see cref="WebSocketClientWithUri" /> created.</returns>
		/// <exception cref="WebSocketException">Connecting to the <paramref name="uri" /> failed.</exception>
		public static WebSocketClientWithUri Connect(WebSocketUri uri) =>
			Connect(uri, null, CancellationToken.None);
	}
}
