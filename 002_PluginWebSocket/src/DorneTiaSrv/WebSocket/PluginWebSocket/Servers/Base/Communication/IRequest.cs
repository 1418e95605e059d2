using System;
using System.Net.WebSockets;
using System.Threading;

namespace PluginWebSocket.Servers.Base.Communication
{
    public interface IRequest<TConnection, TWebSocket>
    {
        bool IsWebSocketRequest { get; }

        TConnection? AcceptWebSocket(string? subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval, TimeSpan keepAliveTime, TimeSpan acceptTimeout, CancellationToken cancellationToken);
    }
}
