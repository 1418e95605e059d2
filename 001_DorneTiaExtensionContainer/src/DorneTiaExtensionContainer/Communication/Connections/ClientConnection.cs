using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using PluginWebSocket.Clients;
using PluginWebSocket.Communication.Connections;
using PluginWebSocket.Events;
using DorneTiaExtensionContainer.Communication.Data;
using DorneTiaExtensionContainer.Communication.Events;

namespace DorneTiaExtensionContainer.Communication.Connections
{
    /// <summary>
    /// Describes a connection a client can use.
    /// </summary>
    internal sealed class ClientConnection : AsyncConnection<ClientResponse, uint>
    {
        #region Delegates

        /// <summary>
        /// Deserializes the specified message and returns the response data.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The response data.</returns>
        public delegate ResponseData? DeserializeResponseDelegate(string message);

        /// <summary>
        /// Serializes the specified request data and returns the serialized message.
        /// </summary>
        /// <param name="data">The request data.</param>
        /// <returns>The serialized message.</returns>
        public delegate string SerializeRequestDelegate(RequestData data);

        /// <summary>
        /// Serializes the specified response data and returns the serialized message.
        /// </summary>
        /// <param name="data">The response data.</param>
        /// <returns>The serialized message.</returns>
        public delegate string SerializeResponseDelegate(ResponseData data);

        #endregion

        #region Events

        /// <summary>
        /// Occurs after a request message has been received and processed.
        /// </summary>
        public event EventHandler<RequestReceivedEventArgs> RequestReceived;

        #endregion

        #region Fields

        /// <summary>
        /// The delegate that serializes responses.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly SerializeResponseDelegate _serializeResponse;

        /// <summary>
        /// The delegate that deserializes requests.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly DeserializeResponseDelegate _deserializeResponse;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientConnection"/> class.
        /// </summary>
        /// <param name="client">The client providing the socket.</param>
        /// <param name="serializeResponse">The delegate that serializes responses.</param>
        /// <param name="deserializeResponse">The delegate that deserializes requests.</param>
        public ClientConnection(IWebSocketClient client, SerializeResponseDelegate serializeResponse, DeserializeResponseDelegate deserializeResponse) : base(client, DataReceivedCallback, null)
        {
            // Both delegates are required. Without them received messages could not be turned into
            // responses or serialized back.
            _serializeResponse = serializeResponse ?? throw new ArgumentNullException(nameof(serializeResponse));
            _deserializeResponse = deserializeResponse ?? throw new ArgumentNullException(nameof(deserializeResponse));
        }

        #endregion

        #region Event handling

        /// <summary>
        /// Dispatches the specified event to the synchronization context when data is received.
        /// </summary>
        /// <typeparam name="TData">The type of the data.</typeparam>
        /// <param name="action">The action that handles the event.</param>
        /// <param name="e">Data about the event.</param>
        private static void DataReceivedCallback<TData>(Action<object> action, IReceivedEventArgs<TData> e)
        {
            // Create a task that is immediately executed
            Task invocator = Task.Factory.StartNew(action,
                e,
                CancellationToken.None,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default);
            // At this point the action already runs on its own LongRunning task on the default
            // scheduler. Messages are handled concurrently and in no guaranteed order. The task is
            // not awaited, so exceptions from the action are not rethrown here.
            if (invocator is null)
            {
                throw new InvalidOperationException("Failed to create and start a task that handles the received data.");
            }
        }

        #endregion

        #region Connection mechanism

        /// <summary>
        /// Gets the response that was received from the peer.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The response.</returns>
        protected override ClientResponse GetResponse(string message)
        {
            // Deserialize the response data
            ResponseData? responseData = _deserializeResponse(message);
            // A message the deserializer cannot turn into response data yields null. The base
            // class then passes null to HandleResponse.
            if (!responseData.HasValue)
            {
                return null;
            }

            // Return the response with its data
            return new ClientResponse(_serializeResponse, responseData.Value);
        }

        /// <summary>
        /// Handles the specified response that was received from the peer.
        /// </summary>
        /// <param name="response">The response.</param>
        protected override void HandleResponse(ClientResponse response)
        {
            // Null responses are dropped without raising the event. Subscribers only ever see
            // deserialized messages.
            if (response is null)
            {
                return;
            }

            // Raise the event
            RequestReceived?.Invoke(this, new RequestReceivedEventArgs(response));
        }

        #endregion
    }
}
