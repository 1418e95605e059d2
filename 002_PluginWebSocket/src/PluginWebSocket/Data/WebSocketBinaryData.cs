/*
 * Holds the payload of a binary WebSocket message, tagged with the Binary message type.
 */
using System.Net.WebSockets;

namespace PluginWebSocket.Data
{
    public sealed class WebSocketBinaryData : WebSocketData
    {
        public byte[] Bytes { get; }



        internal WebSocketBinaryData(byte[] bytes) : base(WebSocketMessageType.Binary)
        {
            Bytes = bytes;
        }
    }
}
