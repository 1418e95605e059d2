namespace Internals.Synchronization.Properties
{
	internal interface IAdvancedThreadSafeProperty<out TValue, out TLock> : IThreadSafeProperty<TValue>
	{
		/// <summary>
		/// Represents the lock that is used to manage access to the value property within a value lock.
		/// </summary>
		TLock ValueLock { get; }
	}
}
