using System;

namespace PluginWebSocket.Servers.Base
{
	public interface IWebSocketServer : IDisposable
	{
		bool AbortOnDispose { get; set; }
		bool IsStarted { get; }

		event EventHandler<Events.ErrorEventArgs> Error;

		void Start();
		void Stop();

		bool IsDisposed { get; }
	}
}
