/*
 * Extends the base server contract with a readable and settable IsReusable flag.
 */
using PluginWebSocket.Communication;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public interface ISingleWebSocketServer : IWebSocketServer
	{
		bool IsReusable { get; set; }
	}
}
