/*
 * Common base for WebSocket payload types; the internal constructor lets each subclass fix its
 * message type.
 */
using System.Net.WebSockets;

namespace PluginWebSocket.Data
{
    public abstract class WebSocketData : IWebSocketData
    {
        public WebSocketMessageType MessageType { get; }



        internal WebSocketData(WebSocketMessageType messageType)
        {
            MessageType = messageType;
        }
    }
}
