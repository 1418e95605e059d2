/*
 * Fixes the server's type parameters to the TCP configuration, request and connection types and
 * WebSocketClientWithUri, joins ISecurable, and adds a SecureConnection event.
 */
using System;
using PluginWebSocket.Clients;
using PluginWebSocket.Communication;
using PluginWebSocket.Servers.Base;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Protocols.Tcp.Communication;
using PluginWebSocket.Events;

namespace PluginWebSocket.Servers.Protocols.Tcp
{
	public interface ITcpWebSocketServer : INWebSocketServer<TcpConfiguration, TcpRequest, TcpConnection, WebSocketClientWithUri>, ISecurable
	{
		event EventHandler<SecureConnectionEventArgs> SecureConnection;
	}
}
