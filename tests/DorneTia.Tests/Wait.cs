using System;
using System.Threading.Tasks;

namespace DorneTia.Tests
{
	/// <summary>
	/// Turns the first raise of an event into a task that fails after a bounded time.
	/// </summary>
	internal static class Wait
	{
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

		public static Task<T> For<T>(Action<Action<T>> subscribe)
		{
			var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			subscribe(value => source.TrySetResult(value));
			return source.Task.WaitAsync(Timeout);
		}
	}
}
