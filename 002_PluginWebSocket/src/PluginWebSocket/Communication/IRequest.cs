/*
 * Identified request carrying data plus sendability, response requirement, timeout and retry
 * settings.
 */
using System;

namespace PluginWebSocket.Communication
{
	public interface IRequest<out TIdentifier, out TData> : IIdentifiable<TIdentifier>
	{
		TData Data { get; }

		bool IsSendable { get; }
		bool ResponseRequired { get; }
		TimeSpan Timeout { get; }
		bool Retry { get; }
	}
}
