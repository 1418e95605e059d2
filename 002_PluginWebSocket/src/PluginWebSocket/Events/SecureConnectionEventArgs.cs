/*
 * Lets handlers set the SSL configuration for a connection, starting from
 * SslConfiguration.Default.
 */
using System;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Protocols.Tcp.Communication.Security;

namespace PluginWebSocket.Events
{
    public class SecureConnectionEventArgs : EventArgs, IConfigurable<SslConfiguration>
    {
        public SslConfiguration Configuration { get; set; } = SslConfiguration.Default;
    }
}
