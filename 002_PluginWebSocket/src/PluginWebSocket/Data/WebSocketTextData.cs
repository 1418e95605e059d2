/*
 * Holds the string content of a text WebSocket message, tagged with the Text message type.
 */
using System.Net.WebSockets;

namespace PluginWebSocket.Data
{
    public sealed class WebSocketTextData : WebSocketData
    {
        public string Message { get; }



        internal WebSocketTextData(string message) : base(WebSocketMessageType.Text)
        {
            Message = message;
        }
    }
}
