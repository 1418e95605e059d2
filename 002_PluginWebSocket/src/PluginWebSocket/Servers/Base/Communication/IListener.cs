/*
 * Listener contract with start, stop, close and abort operations, and request retrieval in
 * Begin/End form: EndRetrieveRequest takes the IAsyncResult from BeginRetrieveRequest.
 */
using System;

namespace PluginWebSocket.Servers.Base.Communication
{
	public interface IListener<out TConfiguration, out TRequest, out TConnection, out TWebSocket> : IConfigurable<TConfiguration>
	{
		bool IsListening { get; }

		void Start();
		void Stop();
		void Close();
		void Abort();

		IAsyncResult BeginRetrieveRequest(AsyncCallback callback, object state);
		TRequest EndRetrieveRequest(IAsyncResult asyncResult);
	}
}
