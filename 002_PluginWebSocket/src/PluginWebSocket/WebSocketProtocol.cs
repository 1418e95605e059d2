/*
 * Plain and secure web socket protocols; WebSocket is the zero default.
 */
namespace PluginWebSocket
{
	public enum WebSocketProtocol
	{
		WebSocket,
		WebSocketSecure
	}
}
