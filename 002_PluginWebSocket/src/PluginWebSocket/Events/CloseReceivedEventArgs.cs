/*
 * Carries a received WebSocket close status and its optional, possibly null, description to
 * handlers.
 */
using System;
using System.Net.WebSockets;

namespace PluginWebSocket.Events
{
    public class CloseReceivedEventArgs : EventArgs
    {
        public WebSocketCloseStatus CloseStatus { get; }

        public string? CloseStatusDescription { get; }



        public CloseReceivedEventArgs(WebSocketCloseStatus closeStatus, string? closeStatusDescription)
        {
            CloseStatus = closeStatus;
            CloseStatusDescription = closeStatusDescription;
        }
    }
}
