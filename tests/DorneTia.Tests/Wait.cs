using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorneTia.Tests
{
	/// <summary>
	/// Bounds the tests' waits: the first raise of an event as a task, and a token for connecting.
	/// </summary>
	internal static class Wait
	{
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Each access creates a new source, so every connect gets its own ten seconds.
		/// </summary>
		public static CancellationToken Token => new CancellationTokenSource(Timeout).Token;

		public static Task<T> For<T>(Action<Action<T>> subscribe)
		{
			// Continuations run asynchronously so awaiting code does not run inside the event
			// raise on the receiving thread.
			var source = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
			// Only the first raise counts; TrySetResult ignores later ones.
			subscribe(value => source.TrySetResult(value));
			return source.Task.WaitAsync(Timeout);
		}
	}
}
