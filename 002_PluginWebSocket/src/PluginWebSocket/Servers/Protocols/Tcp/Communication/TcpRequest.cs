/*
 * Represents one raw HTTP request arriving on a TcpClient and performs the WebSocket opening
 * handshake over it. The request bytes are read from the client once, on first need, then cached,
 * decoded as UTF-8 and split into CRLF-separated lines, and IsWebSocketRequest and the header
 * helpers all work on those lines. AcceptWebSocket checks the request, answers with a 101 response
 * carrying the computed Sec-WebSocket-Accept value and wraps the client in a TcpConnection. It can
 * succeed only once. Each piece of lazily built state has its own lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication
{
    using Servers.Base.Communication;

    public sealed class TcpRequest : IRequest<TcpConnection, Communication.TcpClient>, IDisposable
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly Encoding UTF8 = Encoding.UTF8;
        /// <summary>
        /// This is used only by IsWebSocketRequest. Because the bytes are read once, the timeout
        /// applies only if that property triggers the first read.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly TimeSpan DefaultTimeoutReadData = new TimeSpan(hours: 0, minutes: 0, seconds: 10);

        #region Constants
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string EndOfLine = "\r\n";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string NameValueSeparator = ": ";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string HeaderUpgradeWebSocket = "Upgrade: websocket";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string HeaderConnectionUpgrade = "Connection: Upgrade";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string HeaderNameConnection = "Connection";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string HeaderValueUpgrade = "Upgrade";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string HeaderNameSecWebSocketKey = "Sec-WebSocket-Key";
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string HeaderNameSecWebSocketProtocol = "Sec-WebSocket-Protocol";
        /// <summary>
        /// Fixed value that the WebSocket handshake appends to the client's key before hashing.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string SecWebSocketKeyGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        #endregion

        #region Fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TcpClient _client;

        /// <summary>
        /// Serialises AcceptWebSocket so that two concurrent calls cannot both write a handshake.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Object _clientLock = new Object();
        #endregion

        #region Private fields
        /// <summary>
        /// Null until the headers have been inspected; afterwards it holds the cached answer.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Boolean? _isWebSocketRequest;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Object _isWebSocketRequestLock = new Object();
        #endregion

        #region Properties
        /// <summary>
        /// True only when the request has an Upgrade: websocket line, a Connection line listing
        /// Upgrade and a Sec-WebSocket-Key line. The key's value is not checked here.
        /// </summary>
        public Boolean IsWebSocketRequest
        {
            get
            {
                // If parsing throws, the field stays null, so the next access parses the cached
                // bytes again.
                lock (_isWebSocketRequestLock)
                {
                    if (!_isWebSocketRequest.HasValue)
                    {
                        // Triggers the socket read with the 10-second default if nothing has been
                        // read yet. An empty read yields an empty string, which GetRequestHeaders
                        // rejects.
                        var message = GetRequestMessage(DefaultTimeoutReadData);
                        var headers = GetRequestHeaders(message);
                        var isUpgradeWebSocket = false;
                        var isUpgraded = false;
                        var hasSecWebSocketKey = false;

                        // The request line, for example GET /chat HTTP/1.1, matches none of the
                        // prefixes and is ignored, as are all other headers.
                        foreach (var header in headers)
                        {
                            // This is a prefix match on the whole text, so it needs exactly one
                            // space after the colon; any casing is accepted.
                            if (header.StartsWith(HeaderUpgradeWebSocket, StringComparison.OrdinalIgnoreCase))
                            {
                                // A repeated line throws instead of being counted twice, and the
                                // inner exception carries the full request text.
                                if (isUpgradeWebSocket)
                                {
                                    throw new InvalidOperationException($"Header '{HeaderUpgradeWebSocket}' not found.", new WebSocketException(WebSocketError.HeaderError, message));
                                }

                                isUpgradeWebSocket = true;
                            }
                            else if (header.StartsWith(HeaderNameConnection, StringComparison.OrdinalIgnoreCase) && Array.Exists(GetRequestHeaderValue(HeaderNameConnection, new[] { header }).Split(','), token => token.Trim().Equals(HeaderValueUpgrade, StringComparison.OrdinalIgnoreCase)))
                            {
                                // Reached for a Connection line whose value holds an Upgrade
                                // token. For example, Connection: keep-alive, Upgrade gives
                                // keep-alive, Upgrade, which is split at commas and trimmed so
                                // that Upgrade matches. A second such line throws.
                                if (isUpgraded)
                                {
                                    throw new InvalidOperationException($"Header '{HeaderConnectionUpgrade}' not found.", new WebSocketException(WebSocketError.HeaderError, message));
                                }

                                isUpgraded = true;
                            }
                            else if (header.StartsWith(HeaderNameSecWebSocketKey, StringComparison.OrdinalIgnoreCase))
                            {
                                // Only presence is recorded here; AcceptWebSocket reads the value.
                                if (hasSecWebSocketKey)
                                {
                                    throw new InvalidOperationException($"Header '{HeaderNameSecWebSocketKey}' not found.", new WebSocketException(WebSocketError.HeaderError, message));
                                }

                                hasSecWebSocketKey = true;
                            }
                        }

                        // Non-short-circuit AND of the three flags, so all three must be true.
                        _isWebSocketRequest = isUpgradeWebSocket & isUpgraded & hasSecWebSocketKey;
                    }
                }

                return _isWebSocketRequest.Value;
            }
        }
        #endregion

        #region Constructors
        internal TcpRequest(TcpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }
        #endregion

        #region Functions
        /// <summary>
        /// Null and empty names both throw ArgumentNullException. Char.IsLetterOrDigit also accepts
        /// non-ASCII letters.
        /// </summary>
        private static void ValidateHeaderName(String name)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            foreach (var @char in name)
            {
                if (!Char.IsLetterOrDigit(@char) && !@char.Equals('-'))
                {
                    throw new ArgumentException("The name of the HTTP header must not contains any characters other than letters, digits and hyphens.", nameof(name));
                }
            }
        }

        public static String[] GetRequestHeaders(String message)
        {
            if (String.IsNullOrEmpty(message))
            {
                throw new ArgumentNullException(nameof(message));
            }

            // RemoveEmptyEntries drops the blank line that ends the headers, so any body text
            // after it appears as further entries.
            return message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static Boolean ContainsRequestHeader(String name, IEnumerable<String> headers)
        {
            if (headers is null)
            {
                throw new ArgumentNullException(nameof(headers));
            }

            ValidateHeaderName(name);

            foreach (var header in headers)
            {
                // This is a prefix test, so a name like Sec-WebSocket also matches
                // Sec-WebSocket-Key: lines.
                if (header.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        public static String GetRequestHeaderValue(String name, IEnumerable<String> headers, Boolean throwOnError = false)
        {
            if (headers is null)
            {
                throw new ArgumentNullException(nameof(headers));
            }

            ValidateHeaderName(name);

            foreach (var header in headers)
            {
                // Only the first matching line is used.
                if (header.StartsWith(name, StringComparison.OrdinalIgnoreCase))
                {
                    var fullName = name + NameValueSeparator;

                    // Strips the name plus ': ' when present, otherwise just the name. For
                    // example, Sec-WebSocket-Key: abc gives abc, while Sec-WebSocket-Key:abc gives
                    // :abc.
                    return header.StartsWith(fullName, StringComparison.OrdinalIgnoreCase) ? header.Remove(0, fullName.Length) : header.Remove(0, name.Length);
                }
            }

            // With throwOnError false, a missing header yields null.
            if (throwOnError)
            {
                throw new WebSocketException(WebSocketError.HeaderError, name);
            }

            return null;
        }

        /// <summary>
        /// The implementation is explicit, so Dispose is reachable only through an IDisposable
        /// reference or a using statement.
        /// </summary>
        void IDisposable.Dispose()
            => Dispose(disposing: true);
        #endregion

        #region Private fields
        /// <summary>
        /// Raw request bytes, read once and shared by every accessor.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Byte[] _buffer;
        #endregion

        #region Private fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Object _bufferLock = new Object();
        #endregion

        #region Functions
        public Byte[] GetRequestBytes(TimeSpan timeout)
        {
            lock (_bufferLock)
            {
                // Concurrent callers wait on the lock and share one read. Later calls return the
                // same array whatever timeout they pass.
                if (_buffer is null)
                {
                    _buffer = _client.Read(timeout);
                }
            }

            return _buffer;
        }

        public String GetRequestMessage(TimeSpan timeout)
            => UTF8.GetString(GetRequestBytes(timeout));

        public String[] GetRequestHeaders(TimeSpan timeout)
            => GetRequestHeaders(GetRequestMessage(timeout));

        public Boolean ContainsRequestHeader(String name, TimeSpan timeout)
            => ContainsRequestHeader(name, GetRequestHeaders(timeout));

        public String GetRequestHeaderValue(String name, TimeSpan timeout, Boolean throwOnError = false)
            => GetRequestHeaderValue(name, GetRequestHeaders(timeout), throwOnError);

        TcpConnection IRequest<TcpConnection, Communication.TcpClient>.AcceptWebSocket(String subProtocol, Int32 receiveBufferSize, TimeSpan keepAliveInterval, TimeSpan keepAliveTime, TimeSpan acceptTimeout, CancellationToken cancellationToken)
        {
            // Null, not an empty string, is the way to ask for the subprotocol to be taken from
            // the client's offer.
            if (String.Equals(subProtocol, String.Empty))
            {
                throw new ArgumentException("Empty string is not a valid subprotocol value. Please use 'null' to specify no value.", nameof(subProtocol));
            }

            // This runs before the lock and may read the request with the 10-second default rather
            // than acceptTimeout.
            if (!IsWebSocketRequest)
            {
                throw new WebSocketException(WebSocketError.NotAWebSocket);
            }

            lock (_clientLock)
            {
                // The flag is set only after the handshake write returns, so a call whose write
                // throws leaves the request acceptable again.
                if (_isWebSocketAccepted)
                {
                    throw new InvalidOperationException("The WebSocket has already been accepted.");
                }

                // Socket settings are applied to the client before the handshake is written.
                _client.ReceiveBufferSize = receiveBufferSize;
                _client.KeepAliveInterval = keepAliveInterval;
                _client.KeepAliveTime = keepAliveTime;

                // The bytes were already read by IsWebSocketRequest, so this call is served from
                // the cache.
                var headers = GetRequestHeaders(acceptTimeout);
                // A missing key throws WebSocketException with HeaderError. The value is used
                // exactly as extracted, without trimming.
                var webSocketKey = GetRequestHeaderValue(HeaderNameSecWebSocketKey, headers, throwOnError: true);
                String webSocketAccept;

                // The accept value is the Base64 form of the 20-byte SHA-1 hash of the key
                // followed by the fixed GUID, which gives 28 characters.
                using (var sha1 = SHA1.Create())
                {
                    var combined = webSocketKey + SecWebSocketKeyGuid;
                    var bytes = UTF8.GetBytes(combined);

                    webSocketAccept = Convert.ToBase64String(sha1.ComputeHash(bytes));
                }

                String webSocketSubProtocol;

                // With a null argument and no Sec-WebSocket-Protocol header, the result is null
                // and no protocol line is sent. For example, an offer of chat, superchat gives
                // chat.
                if (subProtocol is null)
                {
                    // The client's first choice, out of the comma-separated list it offers
                    webSocketSubProtocol = GetRequestHeaderValue(HeaderNameSecWebSocketProtocol, headers, throwOnError: false)?.Split(',')[0].Trim();
                }
                else
                {
                    webSocketSubProtocol = subProtocol;
                }

                // Recorded on the client before the response is written.
                _client.SubProtocol = webSocketSubProtocol;

                // Build handshake response
                var handshakeResponse = String.Join(EndOfLine, new[]
                {
                    "HTTP/1.1 101 Switching Protocols",
                    HeaderUpgradeWebSocket,
                    HeaderConnectionUpgrade,
                    "Sec-WebSocket-Accept" + NameValueSeparator + webSocketAccept + EndOfLine
                });

                // The joined text already ends in CRLF because the accept line carries its own, so
                // this protocol line is appended as another complete header line.
                if (!(webSocketSubProtocol is null))
                {
                    handshakeResponse += HeaderNameSecWebSocketProtocol + NameValueSeparator + webSocketSubProtocol + EndOfLine;
                }

                // The final CRLF forms the blank line that ends the 101 response headers.
                handshakeResponse += EndOfLine;

                // The caller's timeout and token govern this write, not the earlier read.
                _client.Write(handshakeResponse, UTF8, acceptTimeout, cancellationToken);

                // The connection is given _client, the same object that Dispose disposes.
                var connection = new TcpConnection(_client);

                _isWebSocketAccepted = true;

                return connection;
            }
        }
        #endregion

        #region Private fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Boolean _isWebSocketAccepted;
        #endregion

        #region Private fields
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Boolean _isDisposed;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Object _isDisposedLock = new Object();
        #endregion

        #region Functions
        private void Dispose(Boolean disposing)
        {
            lock (_isDisposedLock)
            {
                // Disposes the client only on the first call with disposing true. _isDisposed is
                // set either way, so later calls do nothing.
                if (!_isDisposed & disposing)
                {
                    _client.Dispose();
                }

                _isDisposed = true;
            }
        }
        #endregion
    }
}
