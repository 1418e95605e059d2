/*
 * Configuration contract whose only member is the WebSocketUri it targets.
 */
using System;

namespace PluginWebSocket.Servers.Base.Communication
{
	public interface IConfiguration
	{
		WebSocketUri Uri { get; }
	}
}
