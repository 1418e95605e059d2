/*
 * Lets AcceptingRequest handlers choose how a WebSocket request is accepted. WebSocketServer reads
 * back the sub-protocol, buffer size, keep-alive values and accept timeout once the handlers
 * return.
 */
using System;
using System.Net.WebSockets;
using System.Threading;

namespace PluginWebSocket.Events
{
    public class AcceptingRequestEventArgs<TRequest> : EventArgs
    {
        public TRequest Request { get; }

        public string? SubProtocol { get; set; }

        public int ReceiveBufferSize { get; set; } = WebSocketConstants.DefaultReceiveBufferSize;

        public TimeSpan KeepAliveInterval { get; set; } = WebSocket.DefaultKeepAliveInterval;

        public TimeSpan KeepAliveTime { get; set; } = WebSocketConstants.DefaultKeepAliveTime;

        /// <summary>
        /// By default there is no time limit on waiting for the accept.
        /// </summary>
        public TimeSpan AcceptTimeout { get; set; } = Timeout.InfiniteTimeSpan;



        public AcceptingRequestEventArgs(TRequest request)
        {
            Request = request;
        }
    }
}
