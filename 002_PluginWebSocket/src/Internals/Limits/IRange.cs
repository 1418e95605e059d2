/*
 * Covariant range contract exposing a minimum, a maximum and how each bound is treated.
 */
using System;
using Internals.Synchronization;
using Internals.Synchronization.Properties;

namespace Internals.Limits
{
	internal interface IRange<out T>
	{
		T Minimum { get; }
		T Maximum { get; }

		RangeModes RangeModes { get; }
	}

	/// <summary>
	/// These values combine as flags: ExclusiveMinMax is ExclusiveMinimum | ExclusiveMaximum (0b01
	/// | 0b10 = 0b11), and zero excludes neither end.
	/// </summary>
	[Flags]
	internal enum RangeModes
	{
		InclusiveMinMax = 0,

		ExclusiveMinimum = 0b_01,
		ExclusiveMaximum = 0b_10,
		ExclusiveMinMax  = 0b_11
	}
}
