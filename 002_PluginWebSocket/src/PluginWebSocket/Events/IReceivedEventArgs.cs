/*
 * Gives event arguments a typed Data payload; covariance lets derived payloads convert upward.
 */
namespace PluginWebSocket.Events
{
	public interface IReceivedEventArgs<out TData>
	{
		TData Data { get; }
	}
}
