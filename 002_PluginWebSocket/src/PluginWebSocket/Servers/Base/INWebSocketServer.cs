/*
 * Adds a typed ClientConnected event to the base server. The four-parameter form merges that event
 * with the generically configured server contract, so one interface covers both.
 */
using System;
using PluginWebSocket.Communication;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public interface INWebSocketServer<TWebSocketClient> : IWebSocketServer
	{
		event EventHandler<ClientConnectedEventArgs<TWebSocketClient>> ClientConnected;
	}

	public interface INWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocketClient> : IWebSocketServer<TConfiguration, TRequest, TConnection>, INWebSocketServer<TWebSocketClient>
	{
	}
}
