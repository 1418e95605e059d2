/*
 * Contract with one method producing an SslConfiguration.
 */
using System.Net.Security;
using PluginWebSocket.Servers.Protocols.Tcp.Communication.Security;

namespace PluginWebSocket.Servers.Base.Communication
{
	public interface ISecurable
	{
		SslConfiguration Secure();
	}
}
