using System;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Internals.Synchronization.Properties;
using PluginWebSocket.Clients;
using PluginWebSocket.Clients.Common;

namespace PluginWebSocket
{
    /// <summary>
    ///     Provides a client for a WebSocket connection with addition diagnostics output.
    /// </summary>
    internal class DiagnosticWebSocketClientWithUri : WebSocketClientWithUri
    {
        /// <summary>
        ///     Returns the default padding width of lines which will be produced by the<see cref="DiagnosticWebSocketClientWithUri"/>.<br/>
        ///     Default value is equal to length of <see cref="WriteMode.ReceiveDataCompleted"/> followed by the separator.
        /// </summary>
        public static int DefaultPadding { get; }

        /// <summary>
        /// Part of every labelled line, and counted into DefaultPadding, so changing it changes the
        /// column width.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string Separator = ": ";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TextWriter _writer;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AdvancedThreadSafeProperty<bool> _isDisposed = new AdvancedThreadSafeProperty<bool>(false);

        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.CloseMode"/> to the diagnostics writer.
        /// </remarks>
        public override WebSocketCloseMode CloseMode
        {
            get => base.CloseMode;
            // The new mode is logged before the base setter runs, so the entry appears even if the
            // base rejects the value.
            set
            {
                WriteLine(WriteMode.CloseMode, value.ToString());

                base.CloseMode = value;
            }
        }


        /// <summary>
        /// The width is the label text of WriteMode.ReceiveDataCompleted plus the separator, e.g. a
        /// 20-character label gives 20 + 2 = 22 columns.
        /// </summary>
        static DiagnosticWebSocketClientWithUri()
        {
            var separatorPadding = WriteMode.ReceiveDataCompleted + Separator;

            DefaultPadding = separatorPadding.Length;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DiagnosticWebSocketClientWithUri"/> class
        ///     which wraps WebSocket and provides additional diagnostics output.
        /// </summary>
        /// <inheritdoc
        ///     cref="DiagnosticWebSocketClientWithUri"
        ///     path="/param[@name = 'writer']"
        /// />
        public DiagnosticWebSocketClientWithUri(WebSocket webSocket,
                                                bool isServer,
                                                object client,
                                                WebSocketUri uri,
                                                TextWriter writer)
            : base(webSocket, isServer, client, uri)
        {
            if (writer == null)
            {
                throw new ArgumentNullException(nameof(writer));
            }


            // Each line is written through one call on a synchronized wrapper, so lines from send,
            // receive and event threads do not interleave. The writer passed in is owned from here
            // on: Dispose(true) disposes it.
            _writer = TextWriter.Synchronized(writer);

            // This runs only after _writer is assigned, because WriteLine uses it.
            WriteLine(WriteMode.Constructor, $"Initializing WebSocket client with URI '{uri}' ... ");
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="DiagnosticWebSocketClientWithUri"/> class
        ///     which wraps WebSocket and provides additional diagnostics output.<br/>
        ///     The WebSocket represents a local client.
        /// </summary>
        /// <inheritdoc
        ///     cref="DiagnosticWebSocketClientWithUri" 
        ///     path="/param[@name = 'writer']"
        /// />
        public DiagnosticWebSocketClientWithUri(WebSocket webSocket, WebSocketUri uri, TextWriter writer)
            : this(webSocket, false, null, uri, writer)
        {
        }


        /// <summary>
        /// A null or empty message writes the mode label alone, without separator or padding.
        /// </summary>
        private void WriteLine(WriteMode mode, string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                _writer.WriteLine(mode);
            }
            else
            {
                var separatorPadding = mode + Separator;
                // Labels shorter than DefaultPadding are padded with spaces so messages line up.
                // Longer labels are kept whole, because PadRight never truncates.
                var padding = DefaultPadding < 0 ? separatorPadding : separatorPadding.PadRight(DefaultPadding);

                _writer.WriteLine($"{padding}{message}");
            }
        }

        /// <summary>
        /// Null bytes log the label alone. Other bytes are decoded as UTF-8, and invalid sequences
        /// show as replacement characters rather than failing.
        /// </summary>
        private void WriteLine(WriteMode mode, byte[] bytes) => WriteLine(mode, (bytes == null) ? null : Encoding.UTF8.GetString(bytes));

        private void WriteLine(WriteMode mode, WebSocketCloseStatus closeStatus, string closeStatusDescription)
        {
            // An empty description logs only the status; otherwise it logs "description (status)".
            var message = string.IsNullOrEmpty(closeStatusDescription) ? closeStatus.ToString() : $"{closeStatusDescription} ({closeStatus})";

            WriteLine(mode, message);
        }

        private void WriteLine(WriteMode mode, int receiveBufferSize)
        {
            var message = $"Receive buffer size is {receiveBufferSize} bytes.";

            WriteLine(mode, message);
        }

        private void WriteLine(WriteMode mode) => WriteLine(mode, string.Empty);

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.MessageReceived"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeMessageReceived(string message)
        {
            // Each Invoke* override logs before calling the base, so the entry precedes anything
            // the handlers write or throw.
            WriteLine(WriteMode.MessageReceived, message);

            base.InvokeMessageReceived(message);
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.BytesReceived"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeBytesReceived(byte[] bytes)
        {
            WriteLine(WriteMode.BytesReceived, bytes);

            base.InvokeBytesReceived(bytes);
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.CloseReceived"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeCloseReceived(WebSocketCloseStatus closeStatus, string closeStatusDescription)
        {
            WriteLine(WriteMode.CloseReceived, closeStatus, closeStatusDescription);

            base.InvokeCloseReceived(closeStatus, closeStatusDescription);
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.ConnectionClosed"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeConnectionClosed(bool aborted)
        {
            var message = aborted ? "Aborted" : "Closed";

            WriteLine(WriteMode.ConnectionClosed, message);

            base.InvokeConnectionClosed(aborted);
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.ConnectionChanged"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override bool InvokeConnectionChanged(bool isAlive)
        {
            WriteLine(WriteMode.ConnectionChanged, "Is alive: " + (isAlive ? "Yes" : "No"));
            // The base result is known only after the handlers run, so the state is logged once
            // before and once after.
            var checkAlive = base.InvokeConnectionChanged(isAlive);
            WriteLine(WriteMode.ConnectionChanged, "Check alive: " + (checkAlive ? "Yes" : "No"));

            return checkAlive;
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.ReceiveDataCompleted"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeReceiveDataCompleted(Task receiveDataTask)
        {
            WriteLine(WriteMode.ReceiveDataCompleted);

            base.InvokeReceiveDataCompleted(receiveDataTask);
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.Error"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeError(Exception exception)
        {
            // The exception must not be null. ToString includes the stack trace and inner
            // exceptions.
            WriteLine(WriteMode.Error, exception.ToString());

            base.InvokeError(exception);
        }

        /// <summary>
        ///     Invokes the <see cref="WebSocketClient.Disposed"/> event, if it is attached.
        /// </summary>
        /// <inheritdoc cref="WebSocketClient"/>
        internal override void InvokeDisposed()
        {
            WriteLine(WriteMode.Disposed);

            base.InvokeDisposed();
        }


        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.Abort"/> to the diagnostics writer.
        /// </remarks>
        public override Task AbortAsync(CancellationToken cancellationToken)
        {
            WriteLine(WriteMode.Abort);

            return base.AbortAsync(cancellationToken);
        }

        /// <summary>
        ///     Closes to the WebSocket by the specified close status and optional close status
        ///     description.
        /// </summary>
        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.Close"/> to the diagnostics writer.
        /// </remarks>
        public override Task CloseAsync(WebSocketCloseStatus closeStatus,
                                        string closeStatusDescription,
                                        CancellationToken cancellationToken)
        {
            WriteLine(WriteMode.Close, closeStatus, closeStatusDescription);

            return base.CloseAsync(closeStatus, closeStatusDescription, cancellationToken);
        }

        /// <summary>
        ///     Sends binary data to a client.
        /// </summary>
        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.SendBytes"/> to the diagnostics writer.
        /// </remarks>
        public override Task SendDataAsync(byte[] bytes,
                                           CancellationToken lockCancellationToken,
                                           CancellationToken sendCancellationToken)
        {
            WriteLine(WriteMode.SendBytes, bytes);

            return base.SendDataAsync(bytes, lockCancellationToken, sendCancellationToken);
        }

        /// <summary>
        ///     Sends text data to a client.
        /// </summary>
        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.SendMessage"/> to the diagnostics writer.
        /// </remarks>
        public override Task SendDataAsync(string message,
                                           CancellationToken lockCancellationToken,
                                           CancellationToken sendCancellationToken)
        {
            WriteLine(WriteMode.SendMessage, message);

            return base.SendDataAsync(message, lockCancellationToken, sendCancellationToken);
        }

        /// <summary>
        ///     Starts data receiving process, which will run until WebSocket is closed.
        /// </summary>
        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.ReceiveData"/> to the diagnostics writer.
        /// </remarks>
        public override void ReceiveData(int receiveBufferSize, CancellationToken cancellationToken)
        {
            WriteLine(WriteMode.ReceiveData, receiveBufferSize);

            base.ReceiveData(receiveBufferSize, cancellationToken);
        }

        /// <undoc/>
        /// <inheritdoc/>
        /// <remarks>
        ///     Writes <see cref="WriteMode.CancelReceiveData"/> to the diagnostics writer.
        /// </remarks>
        public override void CancelReceiveData()
        {
            WriteLine(WriteMode.CancelReceiveData);

            base.CancelReceiveData();
        }

        /// <inheritdoc/>
        public override bool IsDisposed => base.IsDisposed && _isDisposed.SafeValue;


        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            var valueLock = _isDisposed.ValueLock;

            // A second Dispose on the same thread while this one holds the lock is refused with a
            // clear message instead of a lock recursion failure.
            if (valueLock.IsUpgradeableReadLockHeld)
            {
                throw new InvalidOperationException("Cannot dispose the WebSocket client while disposing.");
            }

            // Only one thread at a time passes this point. A later caller waits, then sees the
            // flag set and skips the body, so disposal runs once.
            valueLock.EnterUpgradeableReadLock();

            try
            {
                if (!_isDisposed.UnsafeValue)
                {
                    WebSocketUri? uri = Uri;
                    WriteLine(WriteMode.Destructor, (uri == null) ? "Disposing WebSocket client ... " : $"Disposing WebSocket client with URI '{uri}' ... ");

                    // The base may raise events whose overrides write to _writer, so the writer
                    // must stay open until after this call.
                    base.Dispose(disposing);

                    if (disposing)
                    {
                        _writer.Dispose();
                    }

                    // Set last, so IsDisposed reports true only once both this and the base have
                    // finished disposing.
                    _isDisposed.SafeValue = true;
                }
            }
            finally
            {
                valueLock.ExitUpgradeableReadLock();
            }
        }
    }
}
