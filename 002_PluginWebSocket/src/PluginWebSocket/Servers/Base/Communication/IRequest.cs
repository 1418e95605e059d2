/*
 * Server-side request contract that reports whether it is a web socket request.
 */
using System;
using System.Threading;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;

namespace PluginWebSocket.Servers.Base.Communication
{
	public interface IRequest<out TConnection, out TWebSocket>
	{
		bool IsWebSocketRequest { get; }

		/// <summary>
		/// Accepting takes subprotocol, buffer size, keep-alive timings, accept timeout and token,
		/// returning TConnection.
		/// </summary>
		TConnection AcceptWebSocket(string subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval, TimeSpan keepAliveTime, TimeSpan acceptTimeout, CancellationToken cancellationToken);
	}
}
