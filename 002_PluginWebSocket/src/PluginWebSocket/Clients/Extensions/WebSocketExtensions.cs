using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PluginWebSocket.Data;
using Internals.Synchronization.Tasks.Extensions;

namespace PluginWebSocket.Clients.Extensions
{
	/// <summary>
	/// Provides extension methods for the <see cref="WebSocket" /> class.
	/// </summary>
	public static class WebSocketExtensions
	{
		/// <summary>
		/// Both encodings are shared across calls and differ only in their preamble. UTF8 has none;
		/// UTF8_BOM has the three-byte UTF-8 byte order mark.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly Encoding UTF8 = new UTF8Encoding(false);
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static readonly Encoding UTF8_BOM = new UTF8Encoding(true);

		/// <summary>
		/// Encodes a <see cref="string" />.
		/// </summary>
		/// <param name="message">The <see cref="string" /> message to encode.</param>
		/// <param name="useByteOrderMark">A <see cref="bool" /> value indicating whether a Unicode byte order mark is added.</param>
		/// <exception cref="ArgumentNullException"><paramref name="message" /> is <see langword="null" />.</exception>
		/// <exception cref="EncoderFallbackException">An encoder fallback failure occurs and the encoder's fallback is an <see cref="EncoderExceptionFallback" />.</exception>
		public static byte[] EncodeMessage(string message, bool useByteOrderMark)
		{
			if (message == null)
				throw new ArgumentNullException(nameof(message));

			Encoding encoding = useByteOrderMark ? UTF8_BOM : UTF8;
			// GetBytes never writes the preamble, so it is prepended here. For example, "hi" gives
			// 2 bytes, or 5 with the mark. An empty message gives an empty array, or just the
			// mark.
			return encoding.GetPreamble().Concat(encoding.GetBytes(message)).ToArray();
		}

		/// <summary>
		/// Sends a byte array to the server asynchronously by using a <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="data">The byte array to send.</param>
		/// <param name="messageType">The <see cref="WebSocketMessageType" /> indicating whether the <paramref name="data" /> is in text or binary format.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="data" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		private static async Task SendDataAsync(this WebSocket webSocket, byte[] data, WebSocketMessageType messageType, CancellationToken cancellationToken)
		{
			// In an async method these checks fault the returned task instead of throwing at the
			// call site.
			if (webSocket == null)
				throw new ArgumentNullException(nameof(webSocket));
			if (data == null)
				throw new ArgumentNullException(nameof(data));

			// The whole array goes out as one message. endOfMessage is true and no chunking is
			// done here.
			var buffer = new ArraySegment<byte>(data);
			await webSocket.SendAsync(buffer, messageType, true, cancellationToken).GetAwaitable();
		}

		/// <summary>
		/// Sends a byte array to the server asynchronously by using a <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="bytes">The byte array to send.</param>
		/// <param name="isText">A <see cref="bool" /> indicating whether the <paramref name="bytes" /> is in text or binary format.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="bytes" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, byte[] bytes, bool isText, CancellationToken cancellationToken) =>
			SendDataAsync(webSocket, bytes, isText ? WebSocketMessageType.Text : WebSocketMessageType.Binary, cancellationToken);

		/// <summary>
		/// Sends a byte array to the server asynchronously by using a <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="bytes">The byte array to send.</param>
		/// <param name="isText">A <see cref="bool" /> indicating whether the <paramref name="bytes" /> is in text or binary format.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="bytes" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, byte[] bytes, bool isText) =>
			SendDataAsync(webSocket, bytes, isText, CancellationToken.None);

		/// <summary>
		/// Sends a byte array to the server asynchronously by using a <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="bytes">The byte array to send.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="bytes" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, byte[] bytes, CancellationToken cancellationToken) =>
			SendDataAsync(webSocket, bytes, WebSocketMessageType.Binary, cancellationToken);

		/// <summary>
		/// Sends a byte array to the server asynchronously by using a <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="bytes">The byte array to send.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="bytes" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, byte[] bytes) =>
			SendDataAsync(webSocket, bytes, CancellationToken.None);

		/// <summary>
		/// Sends a <see cref="string" /> to the server asynchronously by using the <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="message">The <see cref="string" /> to send.</param>
		/// <param name="useByteOrderMark">A <see cref="bool" /> value indicating whether a Unicode byte order mark is added.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="message" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, string message, bool useByteOrderMark, CancellationToken cancellationToken) =>
			SendDataAsync(webSocket, EncodeMessage(message, useByteOrderMark), WebSocketMessageType.Text, cancellationToken);

		/// <summary>
		/// Sends a <see cref="string" /> to the server asynchronously by using the <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="message">The <see cref="string" /> to send.</param>
		/// <param name="useByteOrderMark">A <see cref="bool" /> value indicating whether a Unicode byte order mark is added.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="message" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, string message, bool useByteOrderMark) =>
			SendDataAsync(webSocket, message, useByteOrderMark, CancellationToken.None);

		/// <summary>
		/// Sends a <see cref="string" /> to the server asynchronously by using the <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="message">The <see cref="string" /> to send.</param>
		/// <param name="cancellationToken">A <see cref="CancellationToken" /> used to propagate notification that the operation should be canceled.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="message" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		/// <exception cref="OperationCanceledException"><paramref name="cancellationToken" /> was canceled.</exception>
		/// <exception cref="ObjectDisposedException">The operation was canceled by <c>Internals.Abstract..::...DisposeOrThrow()</c>.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, string message, CancellationToken cancellationToken) =>
			SendDataAsync(webSocket, message, false, cancellationToken);

		/// <summary>
		/// Sends a <see cref="string" /> to the server asynchronously by using the <see cref="WebSocket" />.
		/// </summary>
		/// <param name="webSocket">The <see cref="WebSocket" /> to use.</param>
		/// <param name="message">The <see cref="string" /> to send.</param>
		/// <returns>A <see cref="Task" /> object representing the send operation.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="webSocket" /> or <paramref name="message" /> is <see langword="null" />.</exception>
		/// <exception cref="WebSocketException">Sending failed.</exception>
		public static Task SendDataAsync(this WebSocket webSocket, string message) =>
			SendDataAsync(webSocket, message, false, CancellationToken.None);

		/// <summary>
		/// CloseSent still counts because, after our close frame is sent, the peer may keep sending
		/// data until its own close arrives. CloseReceived and later states do not count.
		/// </summary>
		public static bool CanReceiveData(this WebSocket webSocket)
		{
			if (webSocket == null)
				throw new ArgumentNullException(nameof(webSocket));

			WebSocketState state = webSocket.State;
			return state == WebSocketState.Open
				|| state == WebSocketState.CloseSent;
		}

		/// <summary>
		/// Reads one complete message, joining all of its frames. buffer is overwritten on every
		/// frame, so it must not be shared with another receive running at the same time.
		/// </summary>
		public static async Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, ArraySegment<byte> buffer, bool useByteOrderMark, CancellationToken cancellationToken)
		{
			if (webSocket == null)
				throw new ArgumentNullException(nameof(webSocket));

			// The StreamReader below also detects and skips a leading byte order mark, so incoming
			// text decodes the same whether or not the sender added one.
			Encoding encoding = useByteOrderMark ? UTF8_BOM : UTF8;
			using (var stream = new MemoryStream())
			{
				WebSocketReceiveResult result;

				// If a receive or write fails or is cancelled between frames, the bytes already
				// read are dropped with the stream, and the rest of the message stays unread on
				// the socket.
				do
				{
					// Each frame overwrites buffer, so its bytes are copied into the stream before
					// the next receive.
					result = await webSocket.ReceiveAsync(buffer, cancellationToken).GetAwaitable();
					// Only result.Count bytes starting at buffer.Offset are valid. A close frame
					// reports 0.
					await stream.WriteAsync(buffer.Array, buffer.Offset, result.Count, cancellationToken).GetAwaitable();
				} while (!result.EndOfMessage);

				// The MessageType of the final frame decides how the collected bytes are read.
				switch (result.MessageType)
				{
					case WebSocketMessageType.Text:
						using (var reader = new StreamReader(stream, encoding))
						{
							// The writes left Position at the end. Without rewinding, the reader
							// would return an empty string.
							stream.Position = 0;

							string message = await reader.ReadToEndAsync().GetAwaitable();
							return new WebSocketTextData(message);
						}
					case WebSocketMessageType.Binary:
						// ToArray copies the whole content regardless of Position.
						return new WebSocketBinaryData(stream.ToArray());
					case WebSocketMessageType.Close:
						// CloseStatus is null when the close frame carried no status code, which
						// maps to WebSocketCloseStatus.Empty.
						return new WebSocketCloseData(result.CloseStatus ?? WebSocketCloseStatus.Empty, result.CloseStatusDescription);
					default:
						// Guards against any value outside the three defined message types.
						throw new WebSocketException(WebSocketError.InvalidMessageType);
				}
			}
		}

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, ArraySegment<byte> buffer, bool useByteOrderMark) =>
			ReceiveDataAsync(webSocket, buffer, useByteOrderMark, CancellationToken.None);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, ArraySegment<byte> buffer, CancellationToken cancellationToken) =>
			ReceiveDataAsync(webSocket, buffer, false, cancellationToken);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, ArraySegment<byte> buffer) =>
			ReceiveDataAsync(webSocket, buffer, false, CancellationToken.None);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, int receiveBufferSize, bool useByteOrderMark, CancellationToken cancellationToken)
		{
			// A fresh buffer is allocated on every call. Callers that receive repeatedly can pass
			// an ArraySegment to the overloads above to reuse one.
			ArraySegment<byte> buffer = WebSocket.CreateServerBuffer(receiveBufferSize);
			return ReceiveDataAsync(webSocket, buffer, useByteOrderMark, cancellationToken);
		}

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, int receiveBufferSize, bool useByteOrderMark) =>
			ReceiveDataAsync(webSocket, receiveBufferSize, useByteOrderMark, CancellationToken.None);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, int receiveBufferSize, CancellationToken cancellationToken) =>
			ReceiveDataAsync(webSocket, receiveBufferSize, false, cancellationToken);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, int receiveBufferSize) =>
			ReceiveDataAsync(webSocket, receiveBufferSize, false, CancellationToken.None);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, bool useByteOrderMark, CancellationToken cancellationToken) =>
			ReceiveDataAsync(webSocket, WebSocketConstants.DefaultReceiveBufferSize, useByteOrderMark, cancellationToken);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, bool useByteOrderMark) =>
			ReceiveDataAsync(webSocket, useByteOrderMark, CancellationToken.None);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket, CancellationToken cancellationToken) =>
			ReceiveDataAsync(webSocket, false, cancellationToken);

		public static Task<IWebSocketData> ReceiveDataAsync(this WebSocket webSocket) =>
			ReceiveDataAsync(webSocket, false, CancellationToken.None);
	}
}
