using PluginWebSocket.Clients;
using PluginWebSocket.Servers.Base;
using PluginWebSocket.Servers.Protocols.Http.Communication;

namespace PluginWebSocket.Servers.Protocols.Http
{
	public interface IHttpWebSocketServer : INWebSocketServer<HttpConfiguration, HttpRequest, HttpConnection, WebSocketClientWithUri>
	{
	}
}
