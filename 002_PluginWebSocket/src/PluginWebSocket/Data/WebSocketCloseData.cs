/*
 * Holds the status code and optional description of a WebSocket close message, tagged with the
 * Close message type.
 */
using System.Net.WebSockets;

namespace PluginWebSocket.Data
{
    public sealed class WebSocketCloseData : WebSocketData
    {
        public WebSocketCloseStatus CloseStatus { get; }

        public string? CloseStatusDescription { get; }



        internal WebSocketCloseData(WebSocketCloseStatus closeStatus, string? closeStatusDescription) : base(WebSocketMessageType.Close)
        {
            CloseStatus = closeStatus;
            CloseStatusDescription = closeStatusDescription;
        }
    }
}
