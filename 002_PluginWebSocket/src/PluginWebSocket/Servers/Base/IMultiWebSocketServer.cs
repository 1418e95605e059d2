/*
 * Defines servers that hold many clients. The simple form adds a read-only client list, and the
 * four-parameter form merges it with the configuration-, request- and connection-typed server
 * contract.
 */
using System.Collections.ObjectModel;
using PluginWebSocket.Communication;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public interface IMultiWebSocketServer<TWebSocketClient> : INWebSocketServer<TWebSocketClient>
	{
		ReadOnlyCollection<TWebSocketClient> Clients { get; }
	}

	public interface IMultiWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocketClient> : IWebSocketServer<TConfiguration, TRequest, TConnection>, IMultiWebSocketServer<TWebSocketClient>
	{
	}
}
