namespace PluginWebSocket.Clients.Common
{
	/// <summary>
	/// Specifies how a web socket is closed.
	/// </summary>
	public enum WebSocketCloseMode
	{
		/// <summary>Neither aborts nor closes a web socket.</summary>
		None = 0,
		/// <summary>Aborts a web socket connection.</summary>
		Abort,
		/// <summary>Closes a web socket connection.</summary>
		Close
	}
}
