/*
 * Pairs a non-generic enumeration contract, using object advancers, with a typed generic version
 * that adds a Func<T, T> advancer.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Internals.Limits
{
	internal interface IIterable
	{
		IEnumerable GetEnumerable(Func<object, object> advancer, bool reverse);
	}

	internal interface IIterable<T> : IIterable
	{
		IEnumerable<T> GetEnumerable(Func<T, T> advancer, bool reverse);
	}
}
