using System;

namespace DorneTiaExtensionContainer.Communication.Events
{
    /// <summary>
    /// Provides data of the event <see cref="Connections.ClientConnection.RequestReceived"/>.
    /// </summary>
    internal sealed class RequestReceivedEventArgs : EventArgs
    {
        #region Properties

        /// <summary>
        /// Gets the received request.
        /// </summary>
        public ClientRequest Request { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="RequestReceivedEventArgs"/> class.
        /// </summary>
        /// <param name="request">The received request.</param>
        internal RequestReceivedEventArgs(ClientRequest request)
        {
            // ClientConnection passes its ClientResponse here. Casting Request to ClientResponse
            // gives access to the error.
            Request = request;
        }

        #endregion
    }
}
