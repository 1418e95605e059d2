namespace Internals.Synchronization.Properties
{
	internal interface IThreadSafeProperty<out TValue>
	{
		TValue UnsafeValue { get; }

		bool OnlySafeValue { get; }
		TValue SafeValue { get; }
	}
}
