/*
 * Hands UnhandledRequest handlers a request that WebSocketServer did not treat as a WebSocket
 * request.
 */
using System;

namespace PluginWebSocket.Events
{
    public class UnhandledRequestEventArgs<TRequest> : EventArgs
    {
        public TRequest Request { get; }



        public UnhandledRequestEventArgs(TRequest request)
        {
            Request = request;
        }
    }
}
