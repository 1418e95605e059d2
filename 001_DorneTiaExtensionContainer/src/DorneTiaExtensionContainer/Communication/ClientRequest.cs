using System;
using System.Diagnostics;
using System.Threading;
using PluginWebSocket.Communication;
using DorneTiaExtensionContainer.Communication.Connections;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes a request.
    /// </summary>
    [DebuggerDisplay("{GetType()}")]
    internal class ClientRequest : IRequest<uint, string>, IIdentifiable<uint>
    {
        #region Constants

        /// <summary>
        /// Amount of how much to increment the ID.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const int IncrementId = 2;

        #endregion

        #region Fields

        /// <summary>
        /// A reference to the method that provides an implementation how to serialize data of the instance itself.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ClientConnection.SerializeRequestDelegate _serializeRequest;

        /// <summary>
        /// The request information.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly RequestData _requestData;

        /// <summary>
        /// <see langword="true"/> if the client is expecting a response for this request; otherwise, <see langword="false"/>.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly bool _responseRequired;

        /// <summary>
        /// The timeout until the client is expecting a response for this request.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TimeSpan _timeout;

        /// <summary>
        /// Storage field for the next ID of a request.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static int AtomicId = -1;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="serializeRequest">A reference to the method that provides an implementation how to serialize data of the instance itself.</param>
        /// <param name="data">The provider of the request parameters.</param>
        protected ClientRequest(ClientConnection.SerializeRequestDelegate serializeRequest, RequestData data)
        {
            // serializeRequest may be null here, because ClientResponse passes null. ToString on
            // such an instance throws unless a subclass overrides it.
            _serializeRequest = serializeRequest;
            _requestData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="serializeRequest">A reference to the method that provides an implementation how to serialize data of the instance itself.</param>
        /// <param name="id">The ID of the request.</param>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        /// <param name="responseRequired"><see langword="true"/> if the client is expecting a response for this request; otherwise, <see langword="false"/>.</param>
        /// <param name="timeout">The timeout until the client is expecting a response for this request.</param>
        /// <param name="retryEvaluator">The delegate that evaluates if the request shall be retried when a request to the given <paramref name="context"/> failed.</param>
        public ClientRequest(ClientConnection.SerializeRequestDelegate serializeRequest, uint id, ClientCommand command, ClientContext context, bool responseRequired, TimeSpan timeout, Func<bool> retryEvaluator)
        {
            // The serializer is required for public construction because IRequest.Data goes
            // through ToString.
            _serializeRequest = serializeRequest ?? throw new ArgumentNullException(nameof(serializeRequest));

            if (command is null)
            {
                throw new ArgumentNullException(nameof(command));
            }

            // When no ID is given, it comes from NextId. The shared counter starts at -1 and
            // Interlocked.Add steps it by 2, giving 1, 3, 5 and so on. On int overflow the
            // addition wraps, and the uint cast keeps the values odd: 2147483647 is followed by
            // 2147483649. A null context is stored as no context. The command data is copied by
            // value, so later setter calls on the command do not change this request.
            _requestData = new RequestData()
            {
                id = id,
                context = context?.ContextData,
                command = command.CommandData
            };

            _responseRequired = responseRequired;
            // The timeout is kept only when a response is required. Otherwise it stays
            // TimeSpan.Zero, even though the chained constructor passes InfiniteTimeSpan.
            if (_responseRequired)
            {
                _timeout = timeout;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="serializeRequest">A reference to the method that provides an implementation how to serialize data of the instance itself.</param>
        /// <param name="id">The ID of the request.</param>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        public ClientRequest(ClientConnection.SerializeRequestDelegate serializeRequest, uint id, ClientCommand command, ClientContext context) : this(serializeRequest, id, command, context, false, Timeout.InfiniteTimeSpan, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="serializeRequest">A reference to the method that provides an implementation how to serialize data of the instance itself.</param>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        public ClientRequest(ClientConnection.SerializeRequestDelegate serializeRequest, ClientCommand command, ClientContext context) : this(serializeRequest, NextId, command, context)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientRequest"/> class.
        /// </summary>
        /// <param name="serializeRequest">A reference to the method that provides an implementation how to serialize data of the instance itself.</param>
        /// <param name="command">The command.</param>
        /// <param name="context">The context.</param>
        /// <param name="timeout">The timeout until the client is expecting a response for this request.</param>
        /// <param name="retryEvaluator">The delegate that evaluates if the request shall be retried when a request to the given <paramref name="context"/> failed.</param>
        public ClientRequest(ClientConnection.SerializeRequestDelegate serializeRequest, ClientCommand command, ClientContext context, TimeSpan timeout, Func<bool> retryEvaluator) : this(serializeRequest, NextId, command, context, true, timeout, retryEvaluator)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the storage for the request data.
        /// </summary>
        public RequestData RequestData => _requestData;

        /// <summary>
        /// Gets the ID.
        /// </summary>
        public uint Id => _requestData.id;

        /// <summary>
        /// Gets the next ID.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static uint NextId => (uint)Interlocked.Add(ref AtomicId, IncrementId);

        /// <summary>
        /// Gets the context.
        /// </summary>
        public ClientContext Context
        {
            get
            {
                ContextData? originalContext = _requestData.context;

                // Null when the request carries no context. Otherwise a new wrapper is built on
                // each read.
                return originalContext.HasValue ? new ClientContext(originalContext.Value) : null;
            }
        }

        /// <summary>
        /// Gets the command.
        /// </summary>
        public ClientCommand Command => new ClientCommand(_requestData.command);

        #endregion

        #region Methods

        /// <summary>
        /// Gets a string that represents the current instance.
        /// </summary>
        /// <returns>A string that represents the current instance.</returns>
        public override string ToString()
        {
            // Only reachable for instances built through the protected constructor with no
            // serializer. ClientResponse overrides this method.
            if (_serializeRequest is null)
            {
                throw new InvalidOperationException("Cannot serialize the data of the request because no matching delegate is specified.");
            }

            // This string is what IRequest.Data hands to the connection for sending.
            return _serializeRequest.Invoke(_requestData);
        }

        #endregion

        #region IRequest Members

        /// <summary>
        /// Gets the data.
        /// </summary>
        string IRequest<uint, string>.Data => ToString();

        /// <summary>
        /// Gets a value indicating whether this instance is sendable.
        /// </summary>
        bool IRequest<uint, string>.IsSendable => true;

        /// <summary>
        /// Gets a value indicating whether this instance is expecting a response.
        /// </summary>
        bool IRequest<uint, string>.ResponseRequired => _responseRequired;

        /// <summary>
        /// Gets the time to wait until a response shall be expected.
        /// </summary>
        TimeSpan IRequest<uint, string>.Timeout => _timeout;

        /// <summary>
        /// Gets a value indicating if a request shall be retried in case of failure.
        /// </summary>
        bool IRequest<uint, string>.Retry => false;

        #endregion
    }
}
