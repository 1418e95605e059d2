/*
 * Callback receiving an Exception from a connection, returning nothing.
 */
using System;

namespace PluginWebSocket.Servers.Base.Communication.Callbacks
{
	public delegate void ConnectionErrorCallback(Exception exception);
}
