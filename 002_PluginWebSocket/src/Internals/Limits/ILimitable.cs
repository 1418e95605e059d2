/*
 * Contravariant contract for testing whether a value lies inside limits.
 */
using Internals.Synchronization.Properties;

namespace Internals.Limits
{
	internal interface ILimitable<in T>
	{
		bool IsInside(T value);
	}
}
