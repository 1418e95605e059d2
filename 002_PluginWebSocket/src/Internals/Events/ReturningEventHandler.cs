using System;

namespace Internals.Events
{
#if !NETFX
#pragma warning disable S4022 // The keyword signature of interfaces and delegates should be kept consistent with the original framework.
#endif
	internal delegate TResult ReturningEventHandler<in TEventArgs, out TResult>(object sender, TEventArgs e);
	internal delegate TResult ReturningEventHandler<out TResult>(object sender, EventArgs e);
#pragma warning restore S4022 // The keyword signature of interfaces and delegates should be kept consistent with the original framework.
}
