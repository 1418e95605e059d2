/*
 * Separates public keep-alive settings from an internal provider that adds a liveness check, which
 * reports through two callbacks.
 */
using System;
using System.Threading;
using PluginWebSocket.Servers.Base.Communication.Callbacks;

namespace PluginWebSocket.Servers.Base.Communication
{
	public interface IKeepAliveConfigurator
	{
		TimeSpan KeepAliveInterval { get; set; }
		TimeSpan KeepAliveTime { get; set; }

		bool KeepAliveRunning { get; }
	}

	internal interface IKeepAliveProvider : IKeepAliveConfigurator
	{
		/// <summary>
		/// The token is nullable, so callers may omit cancellation entirely.
		/// </summary>
		bool CheckAlive(ConnectionChangedCallback changedCallback, ConnectionErrorCallback errorCallback, CancellationToken? cancellationToken);
	}
}
