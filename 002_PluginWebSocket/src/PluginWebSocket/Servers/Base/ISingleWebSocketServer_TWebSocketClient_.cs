/*
 * Gives a server a single Client property alongside the client-connected event. The four-parameter
 * form also inherits the generically configured server contract, so one interface covers both.
 */
using PluginWebSocket.Communication;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public interface ISingleWebSocketServer<TWebSocketClient> : INWebSocketServer<TWebSocketClient>, ISingleWebSocketServer
	{
		TWebSocketClient Client { get; }
	}

	public interface ISingleWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocketClient> : IWebSocketServer<TConfiguration, TRequest, TConnection>, ISingleWebSocketServer<TWebSocketClient>
	{
	}
}
