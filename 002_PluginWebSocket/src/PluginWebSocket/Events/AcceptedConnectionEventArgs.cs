/*
 * Hands a connection the server has just accepted to AcceptedConnection handlers, before
 * WebSocketAccepted runs.
 */
using System;

namespace PluginWebSocket.Events
{
    public class AcceptedConnectionEventArgs<TConnection> : EventArgs
    {
        public TConnection Connection { get; }



        public AcceptedConnectionEventArgs(TConnection connection)
        {
            Connection = connection;
        }
    }
}
