using System;
using System.Diagnostics;
using DorneTiaExtensionContainer.Communication.Connections;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes a response.
    /// </summary>
    internal sealed class ClientResponse : ClientRequest
    {
        #region Fields

        /// <summary>
        /// A reference to the method that provides an implementation how to serialize the response data.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ClientConnection.SerializeResponseDelegate _serializeResponse;

        /// <summary>
        /// The response information.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ResponseData _responseData;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the storage for the response data.
        /// </summary>
        public ResponseData ResponseData => _responseData;

        /// <summary>
        /// Gets the error.
        /// </summary>
        public ClientError Error
        {
            get
            {
                // Null when the response reports no error.
                ErrorData? originalError = _responseData.error;

                return originalError.HasValue ? new ClientError(originalError.Value) : null;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientResponse"/> class.
        /// </summary>
        /// <param name="serializeResponse">A reference to the method that provides an implementation how to serialize the response data.</param>
        /// <param name="data">The provider of the response parameters.</param>
        internal ClientResponse(ClientConnection.SerializeResponseDelegate serializeResponse, ResponseData data) : base(null, data.request)
        {
            // The base receives no request serializer. Serialization therefore goes only through
            // this response serializer, via the ToString override.
            _serializeResponse = serializeResponse ?? throw new ArgumentNullException(nameof(serializeResponse));
            _responseData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientResponse"/> class.
        /// </summary>
        /// <param name="serializeResponse">A reference to the method that provides an implementation how to serialize the response data.</param>
        /// <param name="request">The request this instance is the associated response of.</param>
        /// <param name="error">The error.</param>
        public ClientResponse(ClientConnection.SerializeResponseDelegate serializeResponse, ClientRequest request, ClientError error): this(serializeResponse, CreateResponseData(request, error))
        {
        }

        #endregion

        #region Responsibilities

        /// <summary>
        /// Initializes a new instance of the <see cref="ResponseData"/> structure.
        /// </summary>
        /// <param name="request">The handled request.</param>
        /// <param name="error">The error information.</param>
        /// <returns>The new storage for the response data.</returns>
        private static ResponseData CreateResponseData(ClientRequest request, ClientError error)
        {
            // Both the request and the error are mandatory. A response built this way always
            // carries an error entry.
            if (request is null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (error is null)
            {
                throw new ArgumentNullException(nameof(error));
            }

            // Context and Command each produce fresh wrappers around copies of the request's data.
            ClientContext requestContext = request.Context;
            ClientCommand requestCommand = request.Command;
            if (requestCommand is null)
            {
                throw new ArgumentException(string.Format("The request with ID '{0}' does not contain a command.", request.Id), nameof(request));
            }

            // The response repeats the request's ID, context and command. Its ID therefore equals
            // the request's ID, not a new one from NextId.
            return new ResponseData()
            {
                request = new RequestData()
                {
                    id = request.Id,
                    context = requestContext?.ContextData,
                    command = requestCommand.CommandData
                },
                error = error.ErrorData
            };
        }


        #endregion

        #region Methods

        /// <summary>
        /// Gets a string that represents the current instance.
        /// </summary>
        /// <returns>A string that represents the current instance.</returns>
        public override string ToString()
        {
            // The whole ResponseData is serialized, including the embedded request.
            return _serializeResponse.Invoke(_responseData);
        }

        #endregion
    }
}
