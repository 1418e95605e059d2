/*
 * Reports whether a connection is alive; CheckAlive starts equal to IsAlive, and handlers may
 * change it.
 */
using System;

namespace PluginWebSocket.Events
{
    public class ConnectionChangedEventArgs : EventArgs
    {
        public bool IsAlive { get; }

        public bool CheckAlive { get; set; }



        public ConnectionChangedEventArgs(bool isAlive)
        {
            IsAlive = isAlive;
            CheckAlive = isAlive;
        }
    }
}
