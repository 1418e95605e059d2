using System;
using PluginWebSocket.Communication;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public interface IWebSocketServer<TRequest, TConnection> : IWebSocketServer
	{
		event EventHandler<UnhandledRequestEventArgs<TRequest>> UnhandledRequest;
		event EventHandler<AcceptingRequestEventArgs<TRequest>> AcceptingRequest;
		event EventHandler<AcceptedConnectionEventArgs<TConnection>> AcceptedConnection;
	}
}
