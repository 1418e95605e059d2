namespace Internals.Synchronization.Providers
{
	internal interface IAdvancedReaderWriterLockProvider<out TLock> : IReaderWriterLockProvider
	{
		TLock Lock { get; }
	}
}
