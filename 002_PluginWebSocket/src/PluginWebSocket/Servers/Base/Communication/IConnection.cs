/*
 * Covariant contract exposing the underlying web socket of type TWebSocket.
 */
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;

namespace PluginWebSocket.Servers.Base.Communication
{
	public interface IConnection<out TWebSocket>
	{
		TWebSocket WebSocket { get; }
	}
}
