/*
 * Wraps an exception for Error handlers, such as those WebSocketServer raises while handling
 * requests.
 */
using System;

namespace PluginWebSocket.Events
{
    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }



        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
