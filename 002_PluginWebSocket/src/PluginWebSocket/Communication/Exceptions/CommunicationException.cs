/*
 * Extends ConnectionException with an optional identifiable response object, which is appended to
 * the exception message when present.
 */
using System;

namespace PluginWebSocket.Communication.Exceptions
{
    public class CommunicationException<TIdentifier> : ConnectionException
    {
        public IIdentifiable<TIdentifier>? Response { get; }

        /// <summary>
        /// Builds on the base message, which already adds the URI line, so a full message lists the
        /// text, then the URI, then the Response on separate lines, with Response shown through its
        /// ToString.
        /// </summary>
        public override string Message => Response switch
        {
            not null => $"{base.Message}{Environment.NewLine}Response: {Response}",
            _ => base.Message
        };



        public CommunicationException(string message, WebSocketUri? uri, IIdentifiable<TIdentifier>? response, Exception? innerException) : base(message, uri, innerException)
        {
            Response = response;
        }

        public CommunicationException(string message, WebSocketUri? uri, IIdentifiable<TIdentifier>? response) : this(message, uri, response, null)
        {
        }

        public CommunicationException(WebSocketUri? uri, IIdentifiable<TIdentifier>? response) : this("An error occurred while communicating with a WebSocket server or client.", uri, response)
        {
        }
    }
}
