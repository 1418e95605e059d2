/*
 * Contravariant contract for testing whether a value of T is contained.
 */
namespace Internals.Limits
{
	internal interface IContainer<in T>
	{
		bool Contains(T value);
	}
}
