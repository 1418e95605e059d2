/*
 * Covariant contract giving read access to a configuration of type T.
 */
namespace PluginWebSocket.Servers.Base.Communication
{
	public interface IConfigurable<out T>
	{
		T Configuration { get; }
	}
}
