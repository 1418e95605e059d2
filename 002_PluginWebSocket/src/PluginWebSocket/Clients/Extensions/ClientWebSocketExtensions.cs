using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Internals.Synchronization.Tasks.Extensions;

namespace PluginWebSocket.Clients.Extensions
{
	/// <summary>
	/// Provides extension methods for the <see cref="ClientWebSocket" /> class.
	/// </summary>
	public static class ClientWebSocketExtensions
	{
		/// <summary>
		/// Connects the <see cref="ClientWebSocket" /> to the server at the specified <paramref name="uri" /> asynchronously.
		/// </summary>
		/// <param name="webSocket">The <see cref="ClientWebSocket" /> to use.</param>
		/// <param name="uri">The <see cref="WebSocketUri" /> to connect to.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <returns>A <see cref="Task" /> object representing the connect operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Connecting failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static async Task ConnectAsync(this ClientWebSocket webSocket, WebSocketUri uri, CancellationToken cancellationToken)
		{
			// Inside an async method, this exception is stored in the returned task rather than
			// thrown at the call site.
			if (webSocket == null)
				throw new ArgumentNullException(nameof(webSocket));

			// Goes through the string form to build a System.Uri. The awaitable does not resume on
			// the captured context, which lets Connect block on this task without deadlocking on a
			// single-threaded context.
			await webSocket.ConnectAsync(new Uri(uri.ToString()), cancellationToken).GetAwaitable();
		}

		/// <summary>
		/// Connects the <see cref="ClientWebSocket" /> to the server at the specified <paramref name="uri" /> asynchronously.
		/// </summary>
		/// <param name="webSocket">The <see cref="ClientWebSocket" /> to use.</param>
		/// <param name="uri">The <see cref="WebSocketUri" /> to connect to.</param>
		/// <returns>A <see cref="Task" /> object.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Connecting failed.</exception>
		public static Task ConnectAsync(this ClientWebSocket webSocket, WebSocketUri uri) =>
			ConnectAsync(webSocket, uri, CancellationToken.None);

		/// <summary>
		/// Connects the <see cref="ClientWebSocket" /> to the server at the specified <paramref name="uri" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="ClientWebSocket" /> to use.</param>
		/// <param name="uri">The <see cref="WebSocketUri" /> to connect to.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Connecting failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static void Connect(this ClientWebSocket webSocket, WebSocketUri uri, CancellationToken cancellationToken)
		{
			// The token goes both to the connect and to CheckStatus. The wait itself is infinite
			// and not tied to the token, so cancellation reaches the caller by ending the connect
			// task. The wait treats that as completion, and CheckStatus then throws
			// OperationCanceledException carrying this token.
			webSocket.ConnectAsync(uri, cancellationToken).WaitForCompletionAndCheckStatus(cancellationToken);
		}

		/// <summary>
		/// Connects the <see cref="ClientWebSocket" /> to the server at the specified <paramref name="uri" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="ClientWebSocket" /> to use.</param>
		/// <param name="uri">The <see cref="WebSocketUri" /> to connect to.</param>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Connecting failed.</exception>
		public static void Connect(this ClientWebSocket webSocket, WebSocketUri uri) =>
			Connect(webSocket, uri, CancellationToken.None);
	}
}
