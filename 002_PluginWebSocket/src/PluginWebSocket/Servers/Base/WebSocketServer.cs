/*
 * Runs a callback-driven loop that takes requests from a listener and turns WebSocket requests
 * into connections. Start starts the listener and begins one retrieve. Its static callback,
 * RetrieveRequest, ends that retrieve and asks the subclass through AcceptRequest whether to
 * accept and whether to go on. It begins the next retrieve first when asked, then accepts
 * synchronously and raises AcceptedConnection. Each callback holds _listenerLock as a reader,
 * while Start, Stop and Dispose need it exclusively to change the listener. _isRetrieving records
 * whether a retrieve is pending, and Dispose uses it to wait for that last callback.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Internals.Synchronization.Properties;
using PluginWebSocket.Communication;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
    public abstract class WebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket> : IWebSocketServer<TConfiguration, TRequest, TConnection>
        where TRequest : Communication.IRequest<TConnection, TWebSocket>
        where TConnection : IConnection<TWebSocket>
    {
        #region Constants

        /// <summary>
        /// Sets the deepest nesting HandleException allows when Error handlers themselves throw:
        /// counts 0 through 10 each raise Error, and at 11 it gives up.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const uint MaxHandleExceptionRecursionCount = 10;

        #endregion



        #region Fields

        /// <summary>
        /// Held as a reader for the whole of each RetrieveRequest callback, so exclusive holders
        /// wait for running callbacks. IsReadLockHeld is how Start, Stop and Dispose detect being
        /// called from inside one.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ReaderWriterLockSlim _listenerLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly IListener<TConfiguration, TRequest, TConnection, TWebSocket> _listener;

        /// <summary>
        /// Set by a callback that finds the server disposed; Dispose waits on it while a retrieve
        /// is still pending.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AutoResetEvent _retrieveRequestCompletedEvent = new(false);

        /// <summary>
        /// Cancelled by Dispose when AbortOnDispose is set; its token bounds the wait of each
        /// synchronous accept.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly CancellationTokenSource _cancellationTokenSource = new();

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly CancellationToken _cancellationToken = CancellationToken.None;

        /// <summary>
        /// True while a BeginRetrieveRequest is outstanding. Start sets it, a callback that begins
        /// the next retrieve leaves it set, and a callback that does not, or Dispose, clears it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AdvancedThreadSafeProperty<bool> _isRetrieving = new(false);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AdvancedThreadSafeProperty<bool> _isDisposed = new(false);

        #endregion



        #region Properties

        /// <summary>
        /// When true, Dispose cancels pending accept waits and aborts the listener instead of
        /// closing it.
        /// </summary>
        public bool AbortOnDispose { get; set; }

        public TConfiguration Configuration => _listener.Configuration;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool IsRetrieving
        {
            get => _isRetrieving.SafeValue;
            set => _isRetrieving.SafeValue = value;
        }

        #endregion



        #region Events

        public event EventHandler<UnhandledRequestEventArgs<TRequest>>? UnhandledRequest;

        public event EventHandler<AcceptingRequestEventArgs<TRequest>>? AcceptingRequest;

        public event EventHandler<AcceptedConnectionEventArgs<TConnection>>? AcceptedConnection;

        public event EventHandler<ErrorEventArgs>? Error;

        #endregion



        #region Handling Methods

        /// <summary>
        /// The server travels in AsyncState. A null or foreign state throws before any lock is
        /// taken, outside the HandleException path.
        /// </summary>
        private static void RetrieveRequest(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                throw new ArgumentNullException(nameof(asyncResult));
            }
            if (asyncResult.AsyncState == null)
            {
                throw new ArgumentException("Property 'AsyncState' is null.", nameof(asyncResult));
            }
            if (asyncResult.AsyncState is not WebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket> server)
            {
                throw new InvalidCastException($"Unable to cast object of type '{asyncResult.AsyncState.GetType()}' to type '{typeof(WebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket>)}'.");
            }
            try
            {
                var listenerLock = server._listenerLock;
                listenerLock.EnterReadLock();
                try
                {
                    // A callback arriving after Dispose only signals the waiting Dispose; it
                    // leaves IsRetrieving for Dispose to clear.
                    if (server.IsDisposed)
                    {
                        server._retrieveRequestCompletedEvent.Set();
                        return;
                    }
                    // Records whether a next retrieve has been begun, so the finally below clears
                    // IsRetrieving only when the loop really ends.
                    var restartRetrieve = false;
                    var listener = server._listener;
                    try
                    {
                        TRequest request;
                        try
                        {
                            // A failure while the listener is stopped does not begin a new
                            // retrieve, so retrieving ends; either way the exception goes on to
                            // HandleException.
                            request = listener.EndRetrieveRequest(asyncResult);
                        }
                        catch when (listener.IsListening)
                        {
                            // a request that fails (e.g. its TLS handshake) ends only itself, so retrieving the next one goes on
                            listener.BeginRetrieveRequest(RetrieveRequest, server);
                            restartRetrieve = true;
                            throw;
                        }
                        // Once the listener has stopped, a retrieved request is dropped and
                        // retrieving ends, so Start must be called again to resume.
                        if (listener.IsListening)
                        {
                            if (request == null)
                            {
                                throw new InvalidOperationException("Request cannot be null.");
                            }
                            if (request.IsWebSocketRequest)
                            {
                                // get request actions for request
                                var requestActions = server.AcceptRequest(request);

                                // check if the request should be accepted
                                var acceptWebSocket = requestActions.HasFlag(RequestActions.Accept);
                                // acceptWebSocket doubles as a failure marker, because it is
                                // cleared once an accept attempt returns. The finally therefore
                                // calls AcceptRequestFailed only when something threw first, such
                                // as BeginRetrieveRequest, an AcceptingRequest handler, the accept
                                // or an AcceptedConnection handler. A null connection does not
                                // count as a failure.
                                try
                                {
                                    // check if retrieving the next request should continue
                                    if (requestActions.HasFlag(RequestActions.Continue))
                                    {
                                        // Beginning the next retrieve before the synchronous
                                        // accept lets it run while this one may wait up to its
                                        // accept timeout; without Continue, retrieving stops after
                                        // this request.
                                        listener.BeginRetrieveRequest(RetrieveRequest, server);
                                        restartRetrieve = true;
                                    }

                                    // check if the request should be accepted
                                    if (acceptWebSocket)
                                    {
                                        // accept websocket
                                        var (subProtocol, receiveBufferSize, keepAliveInterval, keepAliveTime, acceptTimeout) = server.AcceptWebSocket(request);
                                        // Blocks this callback while it holds the read lock, which
                                        // is why Dispose cancels the token before taking the write
                                        // lock.
                                        var connection = request.AcceptWebSocket(subProtocol, receiveBufferSize, keepAliveInterval, keepAliveTime, acceptTimeout, server._cancellationToken);

                                        // check if at least one connection is accepted
                                        if (connection != null)
                                        {
                                            // handle new connection
                                            var webSocket = connection.WebSocket;
                                            try
                                            {
                                                // If a handler throws, the new WebSocket is disposed
                                                // and WebSocketAccepted is skipped; the exception
                                                // then reaches AcceptRequestFailed and
                                                // HandleException.
                                                server.AcceptedConnection?.Invoke(server, new AcceptedConnectionEventArgs<TConnection>(connection));
                                            }
                                            catch
                                            {
                                                if (webSocket is IDisposable disposableWebSocket)
                                                    disposableWebSocket.Dispose();
                                                throw;
                                            }
                                            server.WebSocketAccepted(webSocket);
                                        }

                                        acceptWebSocket = false;
                                    }
                                }
                                finally
                                {
                                    // when not accepted, trigger accept request failed
                                    if (acceptWebSocket)
                                    {
                                        server.AcceptRequestFailed(request);
                                    }
                                }
                            }
                            else
                            {
                                // Requests with IsWebSocketRequest false skip AcceptRequest and
                                // only raise this event.
                                server.UnhandledRequest?.Invoke(server, new UnhandledRequestEventArgs<TRequest>(request));
                            }
                        }
                    }
                    finally
                    {
                        // check if should restart retrieving the next request
                        if (!restartRetrieve)
                        {
                            // reset retrieve flag
                            server.IsRetrieving = false;
                        }
                    }
                }
                finally
                {
                    listenerLock.ExitReadLock();
                }
            }
            catch (Exception exception)
            {
                // With no Error subscriber HandleException returns true, so the exception is
                // swallowed; when it returns false, the exception is rethrown to the thread that
                // ran the callback.
                if (!server.HandleException(exception))
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns true only when the first Error invocation completes, or when nobody subscribes.
        /// If a handler throws, that exception is raised through Error again with count + 1, and
        /// the outer call then returns false or lets a handler's exception escape. Example: a
        /// handler that always throws runs at counts 0 through 10, then the exception from count 10
        /// is rethrown.
        /// </summary>
        private bool HandleException(Exception exception, uint count)
        {
            if (count > MaxHandleExceptionRecursionCount)
            {
                return false;
            }

            try
            {
                Error?.Invoke(this, new ErrorEventArgs(exception));
            }
            catch (Exception ex)
            {
                if (!HandleException(ex, count + 1))
                {
                    throw;
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Serves as the SpinUntil condition in Dispose: true once no thread holds the listener
        /// lock as a reader.
        /// </summary>
        private bool IsReadLockNotEntered()
        {
            return _listenerLock.CurrentReadCount == 0;
        }

        /// <summary>
        /// Raises AcceptingRequest and reads back whatever handlers set, falling back to the
        /// defaults of AcceptingRequestEventArgs.
        /// </summary>
        protected virtual (string? subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval, TimeSpan keepAliveTime, TimeSpan acceptTimeout) AcceptWebSocket(TRequest request)
        {
            var eventArgs = new AcceptingRequestEventArgs<TRequest>(request);
            AcceptingRequest?.Invoke(this, eventArgs);
            return (eventArgs.SubProtocol, eventArgs.ReceiveBufferSize, eventArgs.KeepAliveInterval, eventArgs.KeepAliveTime, eventArgs.AcceptTimeout);
        }

        /// <summary>
        /// Decides for each WebSocket request whether to accept it (Accept) and whether to begin
        /// retrieving the next one (Continue); both flags may be set.
        /// </summary>
        protected abstract RequestActions AcceptRequest(TRequest request);

        /// <summary>
        /// Called after AcceptedConnection handlers return without throwing, still inside the
        /// callback and its read lock.
        /// </summary>
        protected abstract void WebSocketAccepted(TWebSocket webSocket);

        /// <summary>
        /// Called from the callback's finally when Accept was requested but an exception stopped
        /// the accept path before it returned.
        /// </summary>
        protected virtual void AcceptRequestFailed(TRequest request)
        {
            // nothing to do
        }

        /// <summary>
        /// Reports an exception through Error, starting the nesting count at zero.
        /// </summary>
        protected bool HandleException(Exception exception)
        {
            return HandleException(exception, 0U);
        }

        #endregion



        /// <summary>
        /// A null listener throws at once; the token comes from this instance's source, so Dispose
        /// can cancel it.
        /// </summary>
        protected WebSocketServer(IListener<TConfiguration, TRequest, TConnection, TWebSocket> listener)
        {
            _listener = listener ?? throw new ArgumentNullException(nameof(listener));
            _cancellationToken = _cancellationTokenSource.Token;
        }



        #region Listening

        /// <summary>
        /// True only while the listener listens and a retrieve is pending. The read lock is entered
        /// only if this thread lacks it, so handlers inside a callback can read this.
        /// </summary>
        public bool IsStarted
        {
            get
            {
                var isReadLockHeld = _listenerLock.IsReadLockHeld;
                if (!isReadLockHeld)
                {
                    _listenerLock.EnterReadLock();
                }
                try
                {
                    return _listener.IsListening && IsRetrieving;
                }
                finally
                {
                    if (!isReadLockHeld)
                    {
                        _listenerLock.ExitReadLock();
                    }
                }
            }
        }

        /// <summary>
        /// Calling this on a running server changes nothing: the listener starts only when it is
        /// not listening, and a retrieve begins only when none is pending. The upgradeable lock
        /// lets callbacks keep reading while it checks, and the write lock is taken only to start
        /// the listener.
        /// </summary>
        public void Start()
        {
            // check if request is currently retrieved
            if (_listenerLock.IsReadLockHeld)
            {
                throw new InvalidOperationException("Cannot start the WebSocket server while retrieving an incoming request.");
            }
            _listenerLock.EnterUpgradeableReadLock();
            try
            {
                // start listening
                if (!_listener.IsListening)
                {
                    _listenerLock.EnterWriteLock();
                    try
                    {
                        _listener.Start();
                    }
                    finally
                    {
                        _listenerLock.ExitWriteLock();
                    }
                }

                // start retrieving request
                var isRetrievingLock = _isRetrieving.ValueLock;
                isRetrievingLock.EnterUpgradeableReadLock();
                try
                {
                    if (!_isRetrieving.UnsafeValue)
                    {
                        _listener.BeginRetrieveRequest(RetrieveRequest, this);
                        IsRetrieving = true;
                    }
                }
                finally
                {
                    isRetrievingLock.ExitUpgradeableReadLock();
                }
            }
            finally
            {
                _listenerLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Takes the write lock, so it waits for any running callback to finish. It leaves
        /// IsRetrieving alone; a callback that later finds the listener stopped clears it.
        /// </summary>
        public void Stop()
        {
            // check if request is currently retrieved
            if (_listenerLock.IsReadLockHeld)
            {
                throw new InvalidOperationException("Cannot stop the WebSocket server while retrieving an incoming request.");
            }
            _listenerLock.EnterWriteLock();
            try
            {
                _listener.Stop();
            }
            finally
            {
                _listenerLock.ExitWriteLock();
            }
        }

        #endregion



        #region IDisposable

        public bool IsDisposed
        {
            get => _isDisposed.SafeValue;
            private set => _isDisposed.SafeValue = value;
        }

        /// <summary>
        /// Repeat calls find _isDisposed already set and do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            var isDisposedLock = _isDisposed.ValueLock;
            isDisposedLock.EnterUpgradeableReadLock();
            try
            {
                if (!_isDisposed.UnsafeValue)
                {
                    if (disposing)
                    {
                        // copy abort value to avoid unnecessary locking
                        var abortOnDispose = AbortOnDispose;

                        // cancel further actions if should abort
                        if (abortOnDispose && !_cancellationTokenSource.IsCancellationRequested)
                        {
                            // Done before taking the write lock, because a callback holding the
                            // read lock may be waiting in a synchronous accept on this token, and
                            // the write lock could not be entered until that wait ends.
                            _cancellationTokenSource.Cancel();
                        }

                        // check if request is currently retrieved
                        if (_listenerLock.IsReadLockHeld)
                        {
                            // When AbortOnDispose is set, the token is already cancelled by the
                            // time this throws.
                            throw new InvalidOperationException("Cannot dispose the WebSocket server while retrieving an incoming request.");
                        }

                        // close or abort listener
                        _listenerLock.EnterWriteLock();
                        try
                        {
                            if (abortOnDispose)
                                _listener.Abort();
                            else
                                _listener.Close();
                            if (_listener is IDisposable disposableListener)
                                disposableListener.Dispose();

                            // set listener disposed
                            IsDisposed = true;
                        }
                        finally
                        {
                            _listenerLock.ExitWriteLock();
                        }

                        // check if retrieving a request
                        var isRetrievingLock = _isRetrieving.ValueLock;
                        isRetrievingLock.EnterUpgradeableReadLock();
                        try
                        {
                            // Waits for the pending callback, which sees IsDisposed and sets the
                            // event; only then is the flag cleared and the remaining readers
                            // drained.
                            if (_isRetrieving.UnsafeValue)
                            {
                                // wait for retrieve of
                                _retrieveRequestCompletedEvent.WaitOne();

                                // reset retrieve flag, so lock is not entered
                                IsRetrieving = false;

                                // wait for lock is not entered
                                SpinWait.SpinUntil(IsReadLockNotEntered);

                                // wait for exit of lock
                                Thread.SpinWait(10);
                            }
                        }
                        finally
                        {
                            isRetrievingLock.ExitUpgradeableReadLock();
                        }

                        _retrieveRequestCompletedEvent.Dispose();
                        _cancellationTokenSource.Dispose();
                    }
                    else
                    {
                        // Without disposing, only the flag is set; the listener, locks and event
                        // are left as they are.
                        IsDisposed = true;
                    }
                }
            }
            finally
            {
                isDisposedLock.ExitUpgradeableReadLock();
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
