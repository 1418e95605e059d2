/*
 * Covariant contract exposing an Id; it does not inherit IArticle.
 */
using Internals.Collections.Generic;

namespace PluginWebSocket.Communication
{
	public interface IIdentifiable<out TIdentifier>
	{
		TIdentifier Id { get; }
	}
}
