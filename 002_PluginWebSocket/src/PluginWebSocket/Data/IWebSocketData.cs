/*
 * Marks data with its System.Net.WebSockets message type: text, binary or close.
 */
using System.Net.WebSockets;

namespace PluginWebSocket.Data
{
	public interface IWebSocketData
	{
		WebSocketMessageType MessageType { get; }
	}
}
