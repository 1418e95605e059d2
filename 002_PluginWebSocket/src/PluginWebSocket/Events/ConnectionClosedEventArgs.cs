/*
 * Tells handlers that a connection closed, and whether it was aborted.
 */
using System;

namespace PluginWebSocket.Events
{
    public class ConnectionClosedEventArgs : EventArgs
    {
        public bool Aborted { get; }



        public ConnectionClosedEventArgs(bool aborted)
        {
            Aborted = aborted;
        }
    }
}
