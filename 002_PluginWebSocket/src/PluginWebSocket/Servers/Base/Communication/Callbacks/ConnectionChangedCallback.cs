/*
 * Callback receiving whether a connection is alive and returning a bool.
 */
namespace PluginWebSocket.Servers.Base.Communication.Callbacks
{
	public delegate bool ConnectionChangedCallback(bool isAlive);
}
