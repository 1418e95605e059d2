/*
 * Hands a newly connected client to event handlers as its only payload.
 */
using System;

namespace PluginWebSocket.Events
{
    public class ClientConnectedEventArgs<TWebSocketClient> : EventArgs
    {
        public TWebSocketClient Client { get; }



        public ClientConnectedEventArgs(TWebSocketClient client)
        {
            Client = client;
        }
    }
}
