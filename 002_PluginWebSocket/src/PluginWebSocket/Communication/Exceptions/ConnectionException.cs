/*
 * Base exception for WebSocket connection failures; it carries an optional URI and appends it to
 * the message when one is given.
 */
using System;
using System.Diagnostics;

namespace PluginWebSocket.Communication.Exceptions
{
    public class ConnectionException : Exception
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly WebSocketUri? _uri;

        public WebSocketUri? Uri => _uri;

        /// <summary>
        /// With a URI, the message becomes the given text, a newline, then "URI: " and the URI's
        /// string form; with a null URI it is unchanged.
        /// </summary>
        public override string Message => _uri switch
        {
            not null => $"{base.Message}{Environment.NewLine}URI: {_uri}",
            _ => base.Message
        };



        public ConnectionException(string message, WebSocketUri? uri, Exception? innerException) : base(message, innerException)
        {
            _uri = uri;
        }

        public ConnectionException(string message, WebSocketUri? uri) : this(message, uri, null)
        {
        }

        public ConnectionException(WebSocketUri? uri) : this("An error occurred while connected to a WebSocket server or client.", uri)
        {
        }
    }
}
