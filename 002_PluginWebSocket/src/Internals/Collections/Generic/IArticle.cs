/*
 * Covariant contract exposing an identifier of type TIdentifier through Id.
 */
namespace Internals.Collections.Generic
{
	internal interface IArticle<out TIdentifier>
	{
		TIdentifier Id { get; }
	}
}
