/*
 * Wraps a System.Net.WebSockets.WebSocket so that several callers can share it. Sends, closes,
 * aborts and state reads each take a shared read lock on _webSocketLock, and sends, closes and
 * aborts also queue on a one-slot semaphore; only Dispose takes the write lock, so it waits for
 * all of them to finish. ReceiveData starts a background loop that turns each incoming frame into
 * a MessageReceived, BytesReceived or CloseReceived event. A continuation then raises
 * ReceiveDataCompleted and, after a remote close, either aborts or answers the close according to
 * CloseMode. Failures are reported through the Error event, ConnectionClosed is raised at most
 * once, and keep-alive checks are handed to the wrapped client object when it implements
 * IKeepAliveProvider.
 */
using Internals.AsyncLocks;
using Internals.AsyncLocks.Extensions;
using Internals.Disposal;
using Internals.Synchronization.Properties;
using Internals.Synchronization.Tasks;
using Internals.Synchronization.Tasks.Extensions;
using Microsoft.VisualStudio.Threading;
using PluginWebSocket.Clients.Common;
using PluginWebSocket.Clients.Extensions;
using PluginWebSocket.Data;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Base.Communication.Callbacks;
using System;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace PluginWebSocket.Clients
{
    public partial class WebSocketClient : IWebSocketClient, System.IDisposable
    {
        #region Constants

        /// <summary>
        /// Sentinel stored in _receiveDataCompletedThreadId while no completion step is running;
        /// managed thread ids are positive, so -1 never matches a real thread.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private const int InvalidThreadId = -1;

        /// <summary>
        /// CheckNormalClosure treats this value, cast to WebSocketCloseStatus, as a normal closure
        /// in addition to NormalClosure.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private const int StatusCodeOK = 4200;

        /// <summary>
        /// HandleException invokes Error at nesting counts 0 through 10, so the handler runs at
        /// most 11 times for one failure; at count 11 the call returns false without invoking
        /// anything.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private const uint MaxHandleExceptionRecursionCount = 10U;

        #endregion

        #region Fields

        /// <summary>
        /// Every operation that touches _webSocket takes a read lock here, and the receive loop
        /// holds one for its whole lifetime. Dispose alone takes the write lock, so it cannot free
        /// the socket while any of these operations is in flight.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly AsyncReaderWriterLock _webSocketLock = new AsyncReaderWriterLock();

        /// <summary>
        /// Serializes keep-alive checks. CheckAlive holds it while the provider runs, and
        /// ConnectionErrorCallback only tries to take it. Dispose holds it while tearing down the
        /// socket and client.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly object _clientLock = new object();

        /// <summary>
        /// The wrapped socket. The constructor rejects null, so every member can use it without
        /// checking.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Net.WebSockets.WebSocket _webSocket;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly bool _isServer;

        /// <summary>
        /// Optional object supplying keep-alive support (IKeepAliveProvider) and disposed with this
        /// client when it implements IDisposable; it may be null.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly object _client;

        /// <summary>
        /// One-slot semaphore, so at most one send, close or abort reaches the socket at a time.
        /// System.Net.WebSockets allows only one outstanding send.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly AsyncSemaphore _sendDataLock = new AsyncSemaphore(1);

        /// <summary>
        /// Guards _connectionClosed so that concurrent calls to Closed raise ConnectionClosed only
        /// once.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly object _connectionClosedLock = new object();

        /// <summary>
        /// Id of the thread currently running ReceiveDataCompletedAsync, or InvalidThreadId.
        /// ReceiveData and Dispose compare it with their own thread so that an event handler
        /// calling them from that step throws instead of blocking. It is volatile because it is
        /// written and read on different threads.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private volatile int _receiveDataCompletedThreadId = InvalidThreadId;

        /// <summary>
        /// Starts signalled so the first ReceiveData call passes. Each ReceiveData consumes the
        /// signal, and the finally block of ReceiveDataCompletedAsync restores it, so a new loop
        /// cannot start before the previous completion step has finished.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly AutoResetEvent _receiveDataCompletedEvent = new AutoResetEvent(true);

        /// <summary>
        /// Serializes starting a receive loop in ReceiveData against Dispose, which cancels and
        /// waits for that loop.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly object _receiveDataLock = new object();

        /// <summary>
        /// Protects replacing, cancelling and disposing _cancellationTokenSource. CloseAsync holds
        /// a read lock on it so the source cannot be swapped while it checks whether data is being
        /// received.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly ReaderWriterLockSlim _cancellationLock =
            new ReaderWriterLockSlim();

        /// <summary>
        /// Set in a finally block inside Closed, so it becomes true even if a ConnectionClosed
        /// handler throws.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _connectionClosed;

        /// <summary>
        /// Set after this side answered a close handshake started by the remote end. Dispose uses
        /// it to choose between Abort and Dispose.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private bool _closedByRemote;

        /// <summary>
        /// Latest receive loop started by ReceiveData; null until the first call.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Task _receiveDataTask;

        /// <summary>
        /// Unwrapped continuation of _receiveDataTask that runs ReceiveDataCompletedAsync. Dispose
        /// waits on it.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Task _receiveDataCompletedTask;

        /// <summary>
        /// Recreated on each ReceiveData call; the previous source is disposed at that point.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Copy of _cancellationTokenSource.Token. The receive loop passes it to socket calls
        /// without taking _cancellationLock.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private CancellationToken _cancellationToken = CancellationToken.None;

        /// <summary>
        /// Runs the async getters synchronously for the blocking properties and ReceivesData
        /// checks. It is disposed at the end of Dispose.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly JoinableTaskContext _context = new JoinableTaskContext();

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly JoinableTaskFactory _factory;

        /// <summary>
        /// Disposed flag whose ValueLock is also used by Dispose(bool) to serialize and detect
        /// re-entrant disposal.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly AdvancedThreadSafeProperty<bool> _isDisposed = new AdvancedThreadSafeProperty<bool>(false);

        #endregion

        #region Constructors

        /// <summary>
        /// Wraps an existing socket. isServer marks a server-side socket, which affects how Dispose
        /// releases it after a remote close; client may be null.
        /// </summary>
        public WebSocketClient(System.Net.WebSockets.WebSocket webSocket, bool isServer, object client)
        {
            // Throws ArgumentNullException for a null socket, so every other member can rely on
            // _webSocket being set.
            _webSocket = webSocket ?? throw new System.ArgumentNullException(nameof(webSocket));
            _isServer = isServer;
            _client = client;

            // Bound to this instance's own JoinableTaskContext, which Dispose releases.
            _factory = new JoinableTaskFactory(_context);
        }

        /// <summary>
        /// Client-side socket with no keep-alive provider.
        /// </summary>
        public WebSocketClient(System.Net.WebSockets.WebSocket webSocket)
            : this(webSocket, false, null) { }

        #endregion

        #region Methods

        /// <summary>
        /// Reports an error event's exception through HandleException. If that call throws, the new
        /// exception gets a second HandleException call, and it propagates only when that second
        /// call returns false.
        /// </summary>
        private void HandleError(object sender, ErrorEventArgs e)
        {
            try
            {
                HandleException(e.Exception);
            }
            catch (System.Exception exception)
            {
                if (!HandleException(exception))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Raises Error for the exception and returns true when the handler runs without throwing.
        /// If the handler throws, the new exception is reported one level deeper. Example: first
        /// handler call throws, second succeeds, so the nested call returns true and this call
        /// returns false. When the nested call returns false, the exception caught here is
        /// rethrown.
        /// </summary>
        private bool HandleException(System.Exception exception, uint count = 0U)
        {
            // Stops the nesting once count passes 10, so a handler that keeps throwing cannot
            // recurse without bound.
            if (count > MaxHandleExceptionRecursionCount)
            {
                return false;
            }

            try
            {
                InvokeError(exception);
            }
            catch (System.Exception exc)
            {
                if (!HandleException(exc, count + 1U))
                {
                    throw;
                }

                return false;
            }
            finally
            {
                // Runs at every nesting level, whether or not the handler threw. If the socket has
                // already reached Closed or Aborted, ConnectionClosed is raised, with aborted true
                // only for Aborted; Closed itself ensures this happens at most once.
                WebSocketState state = _webSocket.State;
                if (state == WebSocketState.Closed || state == WebSocketState.Aborted)
                {
                    Closed(state == WebSocketState.Aborted);
                }
            }

            return true;
        }

        /// <summary>
        /// Passed to the keep-alive provider. It raises ConnectionChanged and treats a false
        /// CheckAlive result from the handlers as a lost connection, closing this client as
        /// aborted.
        /// </summary>
        private bool ConnectionChangedCallback(bool isAlive)
        {
            bool checkAlive = InvokeConnectionChanged(isAlive);
            if (!checkAlive)
            {
                Closed(true);
            }

            return checkAlive;
        }

        /// <summary>
        /// Error callback for the keep-alive provider. It does nothing when another thread holds
        /// _clientLock, such as one inside CheckAlive or Dispose. Monitor is re-entrant, so a call
        /// on the thread already holding the lock does proceed.
        /// </summary>
        private void ConnectionErrorCallback(System.Exception exception)
        {
            if (Monitor.TryEnter(_clientLock))
            {
                try
                {
                    HandleException(exception);
                }
                catch (System.Exception e)
                {
                    if (!HandleException(e))
                    {
                        throw;
                    }
                }
                finally
                {
                    try
                    {
                        // Reads the blocking State property, which takes the socket read lock. The
                        // check is therefore skipped while Dispose holds the write lock for
                        // teardown.
                        WebSocketState state = State;
                        if (state == WebSocketState.Connecting || state == WebSocketState.Open)
                        {
                            // Restarts keep-alive checking only while the socket is still
                            // connecting or open and the provider reports it is not already
                            // running, with no cancellation token.
                            if (_client is IKeepAliveProvider client && !client.KeepAliveRunning)
                            {
                                client.CheckAlive(ConnectionChangedCallback, ConnectionErrorCallback, null);
                            }
                        }
                    }
                    finally
                    {
                        // Released in its own finally so the lock is freed even if the state read
                        // or the keep-alive restart throws.
                        Monitor.Exit(_clientLock);
                    }
                }
            }
        }

        /// <summary>
        /// Single point for raising ConnectionClosed. Every close, abort, dispose and error path
        /// funnels here, and the flag under the lock makes later calls no-ops.
        /// </summary>
        private void Closed(bool aborted)
        {
            lock (_connectionClosedLock)
            {
                if (!_connectionClosed)
                {
                    try
                    {
                        InvokeConnectionClosed(aborted);
                    }
                    finally
                    {
                        _connectionClosed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Performs the close handshake after waiting for the read lock and the send slot, so the
        /// close frame never overlaps a send or Dispose. ConnectionClosed is raised, as not
        /// aborted, even if the close fails or is cancelled.
        /// </summary>
        private async Task CloseCoreAsync(
            WebSocketCloseStatus closeStatus,
            string closeStatusDescription,
            CancellationToken cancellationToken)
        {
            try
            {
                using (await _webSocketLock.ReadLockAsync(cancellationToken))
                using (await _sendDataLock.EnterAsync(cancellationToken).GetAwaitable())
                {
                    await _webSocket.CloseAsync(closeStatus, closeStatusDescription, cancellationToken).GetAwaitable();
                }
            }
            finally
            {
                Closed(false);
            }
        }

        /// <summary>
        /// Common send path. lockCancellationToken only cancels waiting for the read lock and send
        /// slot, while sendCancellationToken is handed to the actual send. Example:
        /// SendDataAsync(bytes, token) passes CancellationToken.None as the send token, so the
        /// token can stop a queued send but not one already writing.
        /// </summary>
        private async Task SendDataAsync(
            Func<byte[], bool, CancellationToken, Task> sender,
            byte[] data,
            bool isText,
            CancellationToken lockCancellationToken,
            CancellationToken sendCancellationToken)
        {
            if (sender == null)
            {
                throw new System.ArgumentNullException(nameof(sender));
            }

            using (await _webSocketLock.ReadLockAsync(lockCancellationToken))
            using (await _sendDataLock.EnterAsync(lockCancellationToken).GetAwaitable())
            {
                await sender(data, isText, sendCancellationToken).GetAwaitable();
            }
        }

        /// <summary>
        /// Background receive loop. It holds one read lock for the whole loop, so Dispose's write
        /// lock waits until the loop ends. A fresh buffer of receiveBufferSize bytes is allocated
        /// per loop and reused for every message.
        /// </summary>
        private async Task ReceiveDataAsync(int receiveBufferSize)
        {
            try
            {
                ArraySegment<byte> buffer = System.Net.WebSockets.WebSocket.CreateServerBuffer(receiveBufferSize);
                using (await _webSocketLock.ReadLockAsync(_cancellationToken))
                {
                    // Checked before each message, so cancellation that arrives while a receive is
                    // pending is seen through the token passed to the socket, and otherwise on the
                    // next pass.
                    while (_webSocket.CanReceiveData() && !_cancellationTokenSource.IsCancellationRequested)
                    {
                        IWebSocketData msg = await _webSocket.ReceiveDataAsync(buffer, _cancellationToken).GetAwaitable();
                        switch (msg.MessageType)
                        {
                            case WebSocketMessageType.Text:
                                WebSocketTextData text = msg as WebSocketTextData;
                                InvokeMessageReceived(text.Message);
                                break;
                            case WebSocketMessageType.Binary:
                                WebSocketBinaryData binary = msg as WebSocketBinaryData;
                                InvokeBytesReceived(binary.Bytes);
                                break;
                            case WebSocketMessageType.Close:
                                WebSocketCloseData close = msg as WebSocketCloseData;
                                InvokeCloseReceived(close.CloseStatus, close.CloseStatusDescription);
                                break;
                            default:
                                // Thrown inside the try, so it is handled by the catch below like
                                // any other receive failure.
                                throw new System.Net.WebSockets.WebSocketException(WebSocketError.InvalidMessageType);
                        }

                        // Zeroes the shared buffer before the next receive, so bytes from this
                        // message do not remain in it.
                        System.Array.Clear(buffer.Array, buffer.Offset, buffer.Count);
                    }
                }
            }
            catch (System.OperationCanceledException)
            {
                // Rethrown so that cancellation leaves _receiveDataTask canceled instead of
                // raising Error.
                throw;
            }
            catch (System.Exception e)
            {
                // When Error handling succeeds, the loop task completes normally; the exception
                // propagates only if HandleException returns false.
                if (!HandleException(e))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// True for NormalClosure or the StatusCodeOK value; any other status, including
        /// EndpointUnavailable, returns false.
        /// </summary>
        public static bool CheckNormalClosure(WebSocketCloseStatus closeStatus) =>
            closeStatus == WebSocketCloseStatus.NormalClosure || closeStatus == (WebSocketCloseStatus)StatusCodeOK;

        /// <summary>
        /// Continuation of the receive loop, run on the thread pool after the loop ends for any
        /// reason. It raises ReceiveDataCompleted and then, if the remote end started a close,
        /// reacts according to CloseMode. The thread id recorded first lets ReceiveData and Dispose
        /// detect calls made from this step.
        /// </summary>
        private async Task ReceiveDataCompletedAsync(Task receiveDataTask)
        {
            _receiveDataCompletedThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            try
            {
                if (receiveDataTask == null)
                {
                    throw new System.ArgumentNullException(nameof(receiveDataTask));
                }

                // The continuation only starts after the loop task finishes, so this holds for
                // calls made through ReceiveData.
                if (!receiveDataTask.IsCompleted)
                {
                    throw new System.InvalidOperationException(
                        "The task that received data from the underlying WebSocket has not completed.");
                }

                InvokeReceiveDataCompleted(receiveDataTask);

                // CloseReceived means the remote sent a close frame that has not yet been
                // answered. Any CloseMode other than Abort or Close leaves the handshake
                // unanswered.
                if (_webSocket.State == WebSocketState.CloseReceived)
                {
                    WebSocketCloseMode closeMode = CloseMode;
                    switch (closeMode)
                    {
                        case WebSocketCloseMode.Abort:
                            await AbortAsync().GetAwaitable();
                            break;
                        case WebSocketCloseMode.Close:
                            WebSocketCloseStatus? closeStatus = await CloseStatusAsync().GetAwaitable();
                            // Echoes the remote status back, using NormalClosure when the socket
                            // reports no status.
                            WebSocketCloseStatus statusCode = closeStatus ?? WebSocketCloseStatus.NormalClosure;

                            string statusDescription = await CloseStatusDescriptionAsync().GetAwaitable();
                            // Uses CancellationToken.None so the reply cannot be cancelled;
                            // CloseCoreAsync then raises ConnectionClosed as not aborted.
                            await CloseCoreAsync(statusCode, statusDescription, CancellationToken.None).GetAwaitable();
                            _closedByRemote = true;
                            break;
                    }
                }
            }
            catch (System.Exception e)
            {
                if (!HandleException(e))
                {
                    throw;
                }
            }
            finally
            {
                // Cleared before the event is set, so a ReceiveData call released by the event no
                // longer sees this thread as the completing thread.
                _receiveDataCompletedThreadId = InvalidThreadId;
                // Restores the signal consumed by ReceiveData, allowing the next receive loop to
                // start; it runs even when completion failed.
                _receiveDataCompletedEvent.Set();
            }
        }

        /// <summary>
        /// The Invoke methods below are internal virtual, so derived types in this assembly can
        /// intercept each event before or instead of raising it.
        /// </summary>
        internal virtual void InvokeMessageReceived(string message) =>
            MessageReceived?.Invoke(this, new MessageReceivedEventArgs(message));

        internal virtual void InvokeBytesReceived(byte[] bytes) =>
            BytesReceived?.Invoke(this, new BytesReceivedEventArgs(bytes));

        internal virtual void InvokeCloseReceived(
            WebSocketCloseStatus closeStatus,
            string closeStatusDescription)
        {
            CloseReceived?.Invoke(this, new CloseReceivedEventArgs(closeStatus, closeStatusDescription));
        }

        internal virtual void InvokeConnectionClosed(bool aborted) =>
            ConnectionClosed?.Invoke(this, new ConnectionClosedEventArgs(aborted));

        /// <summary>
        /// Returns the CheckAlive value of the shared event args after all handlers have run. With
        /// no handlers, it is whatever ConnectionChangedEventArgs starts with.
        /// </summary>
        internal virtual bool InvokeConnectionChanged(bool isAlive)
        {
            ConnectionChangedEventArgs eventArgs = new ConnectionChangedEventArgs(isAlive);
            ConnectionChanged?.Invoke(this, eventArgs);

            return eventArgs.CheckAlive;
        }

        internal virtual void InvokeReceiveDataCompleted(Task receiveDataTask) =>
            ReceiveDataCompleted?.Invoke(this, new ReceiveDataCompletedEventArgs(receiveDataTask));

        internal virtual void InvokeError(System.Exception exception) =>
            Error?.Invoke(this, new ErrorEventArgs(exception));

        internal virtual void InvokeDisposed() => Disposed?.Invoke(this, System.EventArgs.Empty);

        #endregion

        #region Properties

        /// <summary>
        /// Chooses how ReceiveDataCompletedAsync reacts to a remote close: abort the socket or
        /// answer with a close frame.
        /// </summary>
        public virtual WebSocketCloseMode CloseMode { get; set; }

        /// <summary>
        /// This wrapper has no URI of its own, so the interface property always returns null.
        /// </summary>
        Nullable<WebSocketUri> IWebSocketClient.Uri => null;

        /// <summary>
        /// Blocking wrappers that run the async getters through the JoinableTaskFactory. Each one
        /// waits for the socket read lock, so it blocks while Dispose holds the write lock.
        /// </summary>
        public bool ReceivesData => _factory.Run(() => ReceivesDataAsync());

        public ClientWebSocketOptions Options => _factory.Run(() => OptionsAsync());

        public WebSocketCloseStatus? CloseStatus => _factory.Run(() => CloseStatusAsync());

        public string CloseStatusDescription => _factory.Run(() => CloseStatusDescriptionAsync());

        public WebSocketState State => _factory.Run(() => StateAsync());

        public string SubProtocol => _factory.Run(() => SubProtocolAsync());

        /// <summary>
        /// Null when the wrapped client object is missing or does not implement IKeepAliveProvider.
        /// </summary>
        public IKeepAliveConfigurator KeepAliveConfigurator => _client as IKeepAliveProvider;

        #endregion

        #region Externals

        public event System.EventHandler<MessageReceivedEventArgs> MessageReceived;
        public event System.EventHandler<BytesReceivedEventArgs> BytesReceived;
        public event System.EventHandler<CloseReceivedEventArgs> CloseReceived;
        public event System.EventHandler<ConnectionClosedEventArgs> ConnectionClosed;
        public event System.EventHandler<ConnectionChangedEventArgs> ConnectionChanged;
        public event System.EventHandler<ReceiveDataCompletedEventArgs> ReceiveDataCompleted;
        public event System.EventHandler<ErrorEventArgs> Error;
        public event System.EventHandler Disposed;

        #endregion

        #region Functions

        /// <summary>
        /// Aborts the socket once no send or close holds the send slot, then raises
        /// ConnectionClosed as aborted, even if waiting for the locks is cancelled or throws.
        /// </summary>
        public virtual async Task AbortAsync(CancellationToken cancellationToken)
        {
            try
            {
                using (await _webSocketLock.ReadLockAsync(cancellationToken))
                using (await _sendDataLock.EnterAsync(cancellationToken).GetAwaitable())
                {
                    _webSocket.Abort();
                }
            }
            finally
            {
                Closed(true);
            }
        }

        public Task AbortAsync() => AbortAsync(CancellationToken.None);

        /// <summary>
        /// Starts a close handshake, but only while a receive loop is running; otherwise it throws
        /// InvalidOperationException. The check and the start both happen under the cancellation
        /// read lock, so ReceiveData cannot replace the token source between them.
        /// </summary>
        public virtual async Task CloseAsync(
            WebSocketCloseStatus closeStatus,
            string closeStatusDescription,
            CancellationToken cancellationToken)
        {
            Task closeTask;
            _cancellationLock.EnterReadLock();
            try
            {
                if (!_factory.Run(() => ReceivesDataAsync(cancellationToken)))
                {
                    throw new System.InvalidOperationException(
                        "Cannot close the underlying WebSocket connection with a close handshake if no data is received.");
                }

                // Only started here and awaited after the lock is released. ReaderWriterLockSlim
                // must be exited on the thread that entered it, and an await inside the lock could
                // resume on another thread.
                closeTask = CloseCoreAsync(closeStatus, closeStatusDescription, cancellationToken);
            }
            finally
            {
                _cancellationLock.ExitReadLock();
            }

            await closeTask.GetAwaitable();
        }

        public Task CloseAsync(WebSocketCloseStatus closeStatus, string closeStatusDescription) =>
            CloseAsync(closeStatus, closeStatusDescription, CancellationToken.None);

        /// <summary>
        /// Sends bytes as a binary message through the socket's send extension.
        /// </summary>
        public virtual Task SendDataAsync(byte[] bytes, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken) =>
            SendDataAsync(_webSocket.SendDataAsync, bytes, false, lockCancellationToken, sendCancellationToken);

        public virtual Task SendDataAsync(byte[] bytes, CancellationToken cancellationToken) =>
            SendDataAsync(bytes, cancellationToken, CancellationToken.None);

        public Task SendDataAsync(byte[] bytes) => SendDataAsync(bytes, CancellationToken.None);

        /// <summary>
        /// Encodes the string and sends it with isText set, so it goes out as a text message.
        /// </summary>
        public virtual Task SendDataAsync(string message, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken) =>
            SendDataAsync(_webSocket.SendDataAsync, WebSocketExtensions.EncodeMessage(message, false), true, lockCancellationToken, sendCancellationToken);

        public virtual Task SendDataAsync(string message, CancellationToken cancellationToken) =>
            SendDataAsync(message, cancellationToken, CancellationToken.None);

        public Task SendDataAsync(string message) => SendDataAsync(message, CancellationToken.None);

        /// <summary>
        /// Starts the background receive loop unless one is already running, in which case the call
        /// does nothing. cancellationToken, when not None, is linked so that cancelling it also
        /// stops the loop.
        /// </summary>
        public virtual void ReceiveData(int receiveBufferSize, CancellationToken cancellationToken)
        {
            lock (_receiveDataLock)
            {
                // Uses the blocking ReceivesData property: a loop counts as running only while its
                // task is unfinished and the socket can still receive.
                if (!ReceivesData)
                {
                    if (IsDisposed)
                    {
                        DisposeHelper.ThrowObjectDisposedException(GetType());
                    }

                    int completedThreadId = _receiveDataCompletedThreadId;
                    // Calling this from an event handler during ReceiveDataCompletedAsync would
                    // wait on an event that step only sets when it finishes, so the call throws
                    // instead.
                    if (completedThreadId != InvalidThreadId &&
                        completedThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
                    {
                        throw new System.InvalidOperationException(
                            "Cannot receive data from the underlying WebSocket while completing receive data.");
                    }

                    // Blocks until the previous completion step has finished. It passes
                    // immediately on the first call because the event starts signalled.
                    _receiveDataCompletedEvent.WaitOne();

                    _cancellationLock.EnterWriteLock();
                    try
                    {
                        // The old source belongs to a finished loop, so it can be disposed before
                        // the new one replaces it.
                        _cancellationTokenSource?.Dispose();
                        // CancellationToken.None cannot be cancelled, so a standalone source is
                        // created; a real token is linked, so either it or CancelReceiveData stops
                        // the loop.
                        _cancellationTokenSource =
                            cancellationToken == CancellationToken.None
                                ? new CancellationTokenSource()
                                : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        _cancellationToken = _cancellationTokenSource.Token;
                    }
                    finally
                    {
                        _cancellationLock.ExitWriteLock();
                    }

                    _receiveDataTask = ReceiveDataAsync(receiveBufferSize);
                    // Runs on TaskScheduler.Default so the completion step does not use the
                    // caller's scheduler. Unwrap makes the stored task finish only when the async
                    // completion step does.
                    _receiveDataCompletedTask = _receiveDataTask
                        .ContinueWith(ReceiveDataCompletedAsync, TaskScheduler.Default).Unwrap();
                }
            }
        }

        public void ReceiveData(int receiveBufferSize) => ReceiveData(receiveBufferSize, CancellationToken.None);

        public void ReceiveData(CancellationToken cancellationToken) =>
            ReceiveData(WebSocketConstants.DefaultReceiveBufferSize, cancellationToken);

        public void ReceiveData() =>
            ReceiveData(WebSocketConstants.DefaultReceiveBufferSize, CancellationToken.None);

        /// <summary>
        /// Requests cancellation of the current receive loop and returns without waiting for it.
        /// Nothing happens when no source exists or cancellation was already requested.
        /// </summary>
        public virtual void CancelReceiveData()
        {
            // The upgradeable read lock lets only one caller at a time check and then cancel,
            // while CloseAsync readers can still enter during the check.
            _cancellationLock.EnterUpgradeableReadLock();
            try
            {
                bool IsReceiving()
                {
                    return _cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested;
                }

                if (IsReceiving())
                {
                    _cancellationLock.EnterWriteLock();
                    try
                    {
                        _cancellationTokenSource.Cancel();
                    }
                    finally
                    {
                        _cancellationLock.ExitWriteLock();
                    }
                }
            }
            finally
            {
                _cancellationLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// True only while the socket can receive, a loop has been started, and that loop's task
        /// has not completed.
        /// </summary>
        public async Task<bool> ReceivesDataAsync(CancellationToken cancellationToken)
        {
            using (await _webSocketLock.ReadLockAsync(cancellationToken))
            {
                return _webSocket.CanReceiveData() && _receiveDataTask != null && !_receiveDataTask.IsCompleted;
            }
        }

        public Task<bool> ReceivesDataAsync() => ReceivesDataAsync(CancellationToken.None);
        public async Task<ClientWebSocketOptions> OptionsAsync(CancellationToken cancellationToken)
        {
            using (await _webSocketLock.ReadLockAsync(cancellationToken))
            {
                // Null when the wrapped socket is not a ClientWebSocket, for example a server-side
                // socket.
                return (_webSocket as ClientWebSocket)?.Options;
            }
        }

        public Task<ClientWebSocketOptions> OptionsAsync() => OptionsAsync(CancellationToken.None);

        public async Task<WebSocketCloseStatus?> CloseStatusAsync(CancellationToken cancellationToken)
        {
            using (await _webSocketLock.ReadLockAsync(cancellationToken))
            {
                return _webSocket.CloseStatus;
            }
        }

        public Task<WebSocketCloseStatus?> CloseStatusAsync() => CloseStatusAsync(CancellationToken.None);

        public async Task<string> CloseStatusDescriptionAsync(CancellationToken cancellationToken)
        {
            using (await _webSocketLock.ReadLockAsync(cancellationToken))
            {
                return _webSocket.CloseStatusDescription;
            }
        }

        public Task<string> CloseStatusDescriptionAsync() => CloseStatusDescriptionAsync(CancellationToken.None);

        public async Task<WebSocketState> StateAsync(CancellationToken cancellationToken)
        {
            using (await _webSocketLock.ReadLockAsync(cancellationToken))
            {
                return _webSocket.State;
            }
        }

        public Task<WebSocketState> StateAsync() => StateAsync(CancellationToken.None);

        public async Task<string> SubProtocolAsync(CancellationToken cancellationToken)
        {
            using (await _webSocketLock.ReadLockAsync(cancellationToken))
            {
                return _webSocket.SubProtocol;
            }
        }

        public Task<string> SubProtocolAsync() => SubProtocolAsync(CancellationToken.None);

        /// <summary>
        /// Runs the provider's keep-alive check while holding _clientLock, passing this client's
        /// change and error callbacks. Returns false when there is no provider.
        /// </summary>
        public bool CheckAlive(CancellationToken cancellationToken)
        {
            lock (_clientLock)
            {
                if (_client is IKeepAliveProvider client)
                {
                    return client.CheckAlive(ConnectionChangedCallback, ConnectionErrorCallback, cancellationToken);
                }
            }

            return false;
        }

        public bool CheckAlive() => CheckAlive(CancellationToken.None);

        /// <summary>
        /// Gets a value indicating whether the instance has been already disposed or not.
        /// </summary>
        public virtual bool IsDisposed
        {
            get => _isDisposed.SafeValue;
            private set => _isDisposed.SafeValue = value;
        }

        /// <summary>
        /// Called from <see cref="Dispose()"/>.
        /// </summary>
        /// <param name="disposing"><b>true</b> if called from <see cref="Dispose()"/>, otherwise <b>false</b>.</param>
        protected virtual void Dispose(bool disposing)
        {
            // The upgradeable read lock of the disposed flag also serves as the disposal lock. Its
            // IsUpgradeableReadLockHeld is per thread, which detects a Dispose called from within
            // this method, for example from a Disposed or ConnectionClosed handler.
            ReaderWriterLockSlim isDisposedLock = _isDisposed.ValueLock;

            if (isDisposedLock.IsUpgradeableReadLockHeld)
            {
                throw new System.InvalidOperationException(
                    "Cannot dispose the WebSocket client while disposing.");
            }

            // Only one thread can hold the upgradeable lock, so a concurrent Dispose waits here
            // and then finds the flag already set.
            isDisposedLock.EnterUpgradeableReadLock();
            try
            {
                if (!_isDisposed.UnsafeValue)
                {
                    if (disposing)
                    {
                        // Dispose would wait on the completion task that is running on this
                        // thread, so a call from a ReceiveDataCompleted or CloseReceived handler
                        // during that step throws instead.
                        int completedThreadId = _receiveDataCompletedThreadId;
                        if (completedThreadId != InvalidThreadId &&
                            completedThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId)
                        {
                            throw new System.InvalidOperationException(
                                "Cannot dispose the WebSocket client while completing receive data.");
                        }

                        // Holding this lock keeps ReceiveData from starting a new loop while the
                        // current one is cancelled and awaited.
                        lock (_receiveDataLock)
                        {
                            CancelReceiveData();
                            if (_receiveDataTask != null)
                            {
                                _receiveDataTask.WaitForCompletion();

                                // Faults from the loop are reported here only when no completion
                                // step exists; otherwise the completion step's own fault is
                                // reported.
                                if (_receiveDataCompletedTask == null)
                                {
                                    if (_receiveDataTask.IsFaulted)
                                    {
                                        HandleException(_receiveDataTask.Exception);
                                    }
                                }
                                else
                                {
                                    _receiveDataCompletedTask.WaitForCompletion();

                                    if (_receiveDataCompletedTask.IsFaulted)
                                    {
                                        HandleException(_receiveDataCompletedTask.Exception);
                                    }
                                }
                            }

                            // The write lock taken next would wait forever for a read lock held by
                            // this same caller context, such as a handler running inside the
                            // receive loop.
                            if (_webSocketLock.IsReadLockHeld)
                            {
                                throw new System.InvalidOperationException(
                                    "Cannot dispose the WebSocket client while receiving data.");
                            }

                            lock (_clientLock)
                            {
                                // Waits until every send, close, abort, state read and receive
                                // loop has released its read lock before releasing the socket.
                                using (_webSocketLock.WriteLock())
                                {
                                    // A server-side socket whose remote-initiated close was
                                    // answered here is aborted rather than disposed when running
                                    // on .NET Framework, detected by the framework description
                                    // prefix.
                                    if (_isServer &&
                                        _closedByRemote &&
                                        RuntimeInformation.FrameworkDescription
                                            .StartsWith(WebSocketConstants.FrameworkDescriptionNetFramework, StringComparison.Ordinal))
                                    {
                                        _webSocket.Abort();
                                    }
                                    else
                                    {
                                        _webSocket.Dispose();
                                    }

                                    // Raises ConnectionClosed as aborted unless an earlier close
                                    // or abort already raised it.
                                    Closed(true);

                                    (_client as System.IDisposable)?.Dispose();
                                }
                            }

                            // The write lock keeps CancelReceiveData and CloseAsync from using the
                            // source while it is disposed.
                            _cancellationLock.EnterUpgradeableReadLock();
                            try
                            {
                                if (_cancellationTokenSource != null)
                                {
                                    _cancellationLock.EnterWriteLock();
                                    try
                                    {
                                        _cancellationTokenSource.Dispose();
                                    }
                                    finally
                                    {
                                        _cancellationLock.ExitWriteLock();
                                    }
                                }
                            }
                            finally
                            {
                                _cancellationLock.ExitUpgradeableReadLock();
                            }

                            _context.Dispose();
                            _receiveDataCompletedEvent.Dispose();

                            // Set only after every teardown step succeeds; if any step throws, the
                            // flag stays false and a later Dispose runs the teardown again.
                            IsDisposed = true;
                        }
                    }
                    else
                    {
                        // The finalizer path only marks the object disposed and touches none of
                        // the locks, tasks or socket.
                        IsDisposed = true;
                    }

                    // Raised while the upgradeable lock is still held, so a Disposed handler that
                    // calls Dispose gets the re-entrance exception.
                    InvokeDisposed();
                }
            }
            finally
            {
                isDisposedLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Releases the resources used by this <see cref="WebSocketClient"/>.
        /// </summary>
        public void Dispose() => Dispose(true);

        #endregion
    }
}
