namespace Internals.Synchronization
{
	internal interface ISlow<out T>
	{
		T Value { get; }
	}
}
