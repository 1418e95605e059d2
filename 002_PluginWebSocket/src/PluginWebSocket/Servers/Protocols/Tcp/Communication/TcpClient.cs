using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Base.Communication.Callbacks;
using PluginWebSocket.Servers.Protocols.Tcp.Communication.Security;
using Internals.Disposal;
using Internals.Synchronization.Properties;
using Internals.Synchronization.Tasks.Extensions;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication
{
    /// <summary>
    /// Represents an active TCP connection.
    /// </summary>
    public class TcpClient : IDisposable, IKeepAliveProvider, IKeepAliveConfigurator
    {
        /// <summary>
        /// Represents the default value of an integer.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const int DefaultIntegerValue = -1;

        /// <summary>
        /// Represents the number of ticks in a microsecond.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const long TicksPerMicrosecond = 10L;

        /// <summary>
        /// The underlying TCP client.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly System.Net.Sockets.TcpClient _client;

        /// <summary>
        /// The underlying network stream.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly Stream _stream;
        
        /// <summary>
        /// The http stream reader.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly StreamReader _reader;

        /// <summary>
        /// The http stream writer.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly StreamWriter _writer;

        /// <summary>
        /// Long-running keep-alive monitor. It stays null until the first successful
        /// IKeepAliveProvider.CheckAlive call and is guarded by _checkAliveTaskLock.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Task _checkAliveTask;

        /// <summary>
        /// Continuation that reports a faulted monitor to the error callback. It runs only when
        /// CheckAlive throws.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Task _checkAliveFaultedTask;

        /// <summary>
        /// ReadLineAsync task left pending by a timed-out ReadLine. It is null when no line read is
        /// outstanding and is accessed only under _readerLock.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private Task<string> _readLineTask;

        /// <summary>
        /// Outcome of the last zero-byte probe. The Send callback writes it before setting
        /// _sendEvent, and the monitor reads it only after that event was signalled.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isConnected;

        /// <summary>
        /// Source of the monitor's token. It is created, replaced and cancelled only under
        /// _cancellationLock.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CancellationTokenSource _cancellationTokenSource;
        
        /// <summary>
        /// Set under _checkAliveTaskLock when disposal begins, so that no new monitor can start
        /// once cancellation has been requested.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _disposeStarted;

        /// <summary>
        /// Gets the stream of the TCP client.
        /// </summary>
        public Stream NetworkStream => _stream;

        /// <summary>
        /// Gets a value that indicates whether the current TCP client use a secure connection.
        /// </summary>
        public bool IsSecured => _stream is SslStream;

        /// <summary>
        /// Gets a value that indicates whether certificate revocation list is checked during authentication.
        /// </summary>
        public bool CheckCertificateRevocationStatus => _stream is SslStream sslStream && sslStream.CheckCertRevocationStatus;

        /// <summary>
        /// Gets a value that identifies the bulk encryption algorithm used by the current connection.
        /// </summary>
        public CipherAlgorithmType CipherAlgorithm => _stream is SslStream sslStream ? sslStream.CipherAlgorithm : CipherAlgorithmType.None;

        /// <summary>
        /// Gets a value that identifies the strength of the cipher algorithm used by the current connection.
        /// </summary>
        public int CipherStrength => _stream is SslStream sslStream ? sslStream.CipherStrength : DefaultIntegerValue;

        /// <summary>
        /// Gets a value that identifies the hashing algorithm used by the current connection.
        /// </summary>
        public HashAlgorithmType HashAlgorithm => _stream is SslStream sslStream ? sslStream.HashAlgorithm : HashAlgorithmType.None;

        /// <summary>
        /// Gets a value that identifies the strength of the hash algorithm used by the current connection.
        /// </summary>
        public int HashStrength => _stream is SslStream sslStream ? sslStream.HashStrength : DefaultIntegerValue;

        /// <summary>
        /// Gets a value that indicates whether both server and client have been authenticated.
        /// </summary>
        public bool IsAuthenticated => _stream is SslStream sslStream && sslStream.IsAuthenticated;

        /// <summary>
        /// Gets a value that indicates whether the data sent using the stream is encrypted by using the current encryption algorithm.
        /// </summary>
        public bool IsEncrypted => _stream is SslStream sslStream && sslStream.IsEncrypted;

        /// <summary>
        /// Gets a value that indicates whether mutual authentication has been performed.
        /// </summary>
        public bool IsMutuallyAuthenticated => _stream is SslStream sslStream && sslStream.IsMutuallyAuthenticated;

        /// <summary>
        /// Gets a value that indicates whether the data sent using the stream has been signed with a system certificate.
        /// </summary>
        public bool IsSigned => _stream is SslStream sslStream && sslStream.IsSigned;

        /// <summary>
        /// Gets a value that identifies the key exchange algorithm used by the current connection.
        /// </summary>
        public ExchangeAlgorithmType KeyExchangeAlgorithm => _stream is SslStream sslStream ? sslStream.KeyExchangeAlgorithm : ExchangeAlgorithmType.None;

        /// <summary>
        /// Gets a value that identifies the strength of the key exchange algorithm used by the current connection.
        /// </summary>
        public int KeyExchangeStrength => _stream is SslStream sslStream ? sslStream.KeyExchangeStrength : DefaultIntegerValue;

        /// <summary>
        /// Gets the X509Certificate provided to the remote party for authentication.
        /// </summary>
        public X509Certificate LocalCertificate => _stream is SslStream sslStream ? sslStream.LocalCertificate : null;

        /// <summary>
        /// Gets the X509Certificate provided by the remote party for authentication.
        /// </summary>
        public X509Certificate RemoteCertificate => _stream is SslStream sslStream ? sslStream.RemoteCertificate : null;

        /// <summary>
        /// Gets a value that indicates the security protocol used to authenticate this connection.
        /// </summary>
        public SslProtocols SslProtocol => _stream is SslStream sslStream ? sslStream.SslProtocol : SslProtocols.None;

        /// <summary>
        /// Gets a TransportContext object for the current SslStream.
        /// </summary>
        public TransportContext TransportContext => _stream is SslStream sslStream ? sslStream.TransportContext : null;

        /// <summary>
        /// Gets the amount of data that has been received from the network and is available to be read.
        /// </summary>
        public int AvailableData => _client.Available;

        /// <summary>
        /// Gets a value that indicates whether the current TCP client connection is connected to a remote host.
        /// </summary>
        public bool Connected => _client.Connected;

        /// <summary>
        /// Gets or sets a value that indicates respective values that are negotiated during the opening handshake.
        /// </summary>
        public string SubProtocol { get; set; }

        /// <summary>
        /// Gets or sets the size of the receive buffer. The default value is 65536 (0x00010000).
        /// </summary>
        public int ReceiveBufferSize
        {
            // Read allocates a buffer of this size on every call, so this value caps the bytes one
            // Read can return.
            get => _client.ReceiveBufferSize;
            set => _client.ReceiveBufferSize = value;
        }

        /// <summary>
        /// Gets or sets the size of the send buffer. The default value is 65536 (0x00010000).
        /// </summary>
        public int SendBufferSize
        {
            get => _client.SendBufferSize;
            set => _client.SendBufferSize = value;
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the buffer will be cleared after every write operation.
        /// </summary>
        public bool AutoFlush
        {
            // StreamWriter defaults to false. Until this is set or Flush is called, WriteLine
            // output can stay in the writer's buffer and never reach the peer.
            get => _writer.AutoFlush;
            set => _writer.AutoFlush = value;
        }

        /// <summary>
        /// Gets or sets a value that determines how often TCP sends keep-alive transmissions.
        /// </summary>
        public TimeSpan KeepAliveTime
        {
            get => _keepAliveTime;
            set
            {
                // An infinite value is rejected because the monitor uses it both as its Poll
                // timeout and as its wait for the probe send. An infinite wait could stall the
                // monitor forever.
                if (TimeSpan.Equals(value, Timeout.InfiniteTimeSpan))
                {
                    throw new InvalidOperationException("WebSocket keep-alive time must not be infinite.");
                }

                _keepAliveTime = value;
            }
        }
        
        /// <summary>
        /// Gets or sets a value that indicates the time between two keep-alive transmissions when no acknowledgement response is received.
        /// </summary>
        public TimeSpan KeepAliveInterval { get; set; } = WebSocket.DefaultKeepAliveInterval;

        /// <summary>
        /// Gets a value that indicates whether the keep-alive task is still running.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool KeepAliveRunning => _checkAliveTask != null && !_checkAliveTask.IsCompleted;

        /// <summary>
        /// The keep-alive time.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private TimeSpan _keepAliveTime = WebSocketConstants.DefaultKeepAliveTime;

        /// <summary>
        /// Serialises starting the monitor, reading KeepAliveRunning and the start of disposal.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _checkAliveTaskLock = new object();

        /// <summary>
        /// Last state the monitor saw. It starts as true, so the changed callback first fires only
        /// when the connection is found dead.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isAlive = true;

        /// <summary>
        /// Auto-reset, so each Set from the Send callback releases exactly one wait in CheckAlive.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AutoResetEvent _sendEvent = new AutoResetEvent(false);

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _cancellationLock = new object();

        /// <summary>
        /// Held by every read and by each keep-alive check, so Available and Poll are never
        /// evaluated while a read is consuming the same data.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _readerLock = new object();

        /// <summary>
        /// Keeps concurrent writes from interleaving their bytes on the stream.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _writerLock = new object();
        
        /// <summary>
        /// Indicates whether the instance has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly AdvancedThreadSafeProperty<bool> _isDisposed = new AdvancedThreadSafeProperty<bool>(false);

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpClient"/> class.
        /// </summary>
        /// <param name="client">The TCP client.</param>
        /// <param name="configuration">The TCP over SSL configuration.</param>
        /// <param name="secure">Indicate whether the connection is secure.</param>
        /// <exception cref="ArgumentNullException">Thrown when the client is null.</exception>
        /// <exception cref="ArgumentException">Thrown when the client is not connected to a remote host.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the configuration is null and the connection is secure.</exception>
        private TcpClient(System.Net.Sockets.TcpClient client, SslConfiguration configuration, bool secure)
        {
            // Fails fast if the socket is not connected, because the stream and TLS handshake
            // below need a connected socket. Connected reflects the socket's state as of its last
            // operation.
            _client = client ?? throw new ArgumentNullException(nameof(client));
            if (!Connected)
            {
                throw new ArgumentException("The specified TCP client is not connected to a remote host.", nameof(client));
            }

            var networkStream = _client.GetStream();
            // A configuration alone selects TLS. The secure flag only decides whether a missing
            // configuration is an error, and the public one-argument constructor passes null and
            // false.
            if (configuration == null)
            {
                if (secure)
                {
                    throw new ArgumentNullException(nameof(configuration));
                }
                
                _stream = networkStream;
            }
            else
            {
                // With leaveInnerStreamOpen set to false, disposing the SslStream also disposes
                // the network stream under it.
                var sslStream = new SslStream(networkStream, false, configuration.UserCertificateValidationCallback, configuration.UserCertificateSelectionCallback, configuration.EncryptionPolicy);
                // The server-side handshake runs synchronously here, so construction blocks until
                // it finishes. If it fails, the exception leaves the constructor and the accepted
                // socket stays open for the caller to close.
                sslStream.AuthenticateAsServer(configuration.ServerCertificate, configuration.ClientCertificateRequired, configuration.EnabledSslProtocols, configuration.CheckCertificateRevocation);
                _stream = sslStream;
            }
            
            // The reader and writer use the default UTF-8 encoding, and both wrap the TLS stream
            // when one is used. Read and Write go to _stream directly and bypass their buffers.
            _reader = new StreamReader(_stream);
            _writer = new StreamWriter(_stream);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpClient"/> class.
        /// </summary>
        /// <param name="client">The TCP client.</param>
        /// <param name="configuration">The TCP over SSL configuration.</param>
        /// <exception cref="ArgumentNullException">Thrown when the client is null.</exception>
        /// <exception cref="ArgumentException">Thrown when the client is not connected to a remote host.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the configuration is null.</exception>
        public TcpClient(System.Net.Sockets.TcpClient client, SslConfiguration configuration)
            : this(client, configuration, true)
        {
            // empty
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpClient"/> class.
        /// </summary>
        /// <param name="client">The TCP client.</param>
        /// <exception cref="ArgumentNullException">Thrown when the client is null.</exception>
        /// <exception cref="ArgumentException">Thrown when the client is not connected to a remote host.</exception>
        public TcpClient(System.Net.Sockets.TcpClient client)
            : this(client, null, false)
        {
            // empty
        }

        /// <summary>
        /// Creates a new cancellation token source.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>An instance of type <see cref="CancellationTokenSource"/>.</returns>
        private static CancellationTokenSource CreateCancellationTokenSource(CancellationToken cancellationToken)
        {
            // CancellationToken.None can never be cancelled, so a plain source is created instead
            // of a linked one.
            return cancellationToken == CancellationToken.None
                ? new CancellationTokenSource()
                : CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }

        /// <summary>
        /// Gets a value that indicates whether the connection to the remote host is intact.
        /// </summary>
        /// <param name="errorCode">The error code.</param>
        /// <returns><c>true</c> if the connection to the remote host is intact; otherwise, <c>false</c>.</returns>
        private static bool IsConnected(SocketError errorCode)
        {
            // WouldBlock counts as intact, because a send that could not finish immediately does
            // not show the connection to be broken.
            return errorCode == SocketError.Success || errorCode == SocketError.WouldBlock;
        }

        /// <summary>
        /// Sends an empty message to check the status of the connection.
        /// </summary>
        /// <param name="asyncResult">The async result.</param>
        /// <exception cref="ArgumentNullException">Thrown when the async result is null.</exception>
        /// <exception cref="ArgumentException">Thrown when the async state is null.</exception>
        /// <exception cref="ArgumentException">Thrown when the reset event is null.</exception>
        /// <exception cref="InvalidCastException">Thrown when the tcp connection could not be cast to type <see cref="TcpClient"/>.</exception>
        private static void Send(IAsyncResult asyncResult)
        {
            if (asyncResult == null)
            {
                throw new ArgumentNullException(nameof(asyncResult));
            }

            var asyncState = asyncResult.AsyncState;
            if (asyncState == null)
            {
                throw new ArgumentException("Property 'AsyncState' is null.", nameof(asyncResult));
            }

            // AsyncState must be the TcpClient itself; CheckAlive passes this as the state of
            // BeginSend.
            if (!(asyncState is TcpClient tcpConnection))
            {
                throw new InvalidCastException(string.Format("Unable to cast object of type '{0}' to type '{1}'.", asyncState.GetType(), typeof(TcpClient)));
            }

            var resetEvent = tcpConnection._sendEvent;
            if (resetEvent == null)
            {
                throw new ArgumentException("The reset event of the TCP connection is null.", nameof(asyncResult));
            }
            
            try
            {
                var innerClient = tcpConnection._client;
                if (innerClient == null)
                {
                    throw new ArgumentException("The client of the TCP connection is null.", nameof(asyncResult));
                }

                var socket = innerClient.Client;
                if (socket == null)
                {
                    throw new ArgumentException("The socket of the client of the TCP connection is null.", nameof(asyncResult));
                }

                // A zero-byte probe counts as connected only when 0 bytes are reported and the
                // error code is Success or WouldBlock.
                tcpConnection._isConnected = socket.EndSend(asyncResult, out var errorCode) == 0 && IsConnected(errorCode);
            }
            catch (SocketException socketException)
            {
                tcpConnection._isConnected = IsConnected(socketException.SocketErrorCode);
            }
            catch
            {
                tcpConnection._isConnected = false;
            }
            finally
            {
                // The event is signalled on every path, so the monitor's wait ends as soon as the
                // probe completes rather than after the full keepAliveTime.
                resetEvent.Set();
            }
        }

        /// <summary>
        /// Determines whether the amount of data being read is greater than zero.
        /// </summary>
        /// <returns>True if the amount of data being read is greater than zero; otherwise, false.</returns>
        private bool IsDataAvailable()
        {
            // Available counts only bytes still in the socket's receive buffer. It does not count
            // data already buffered by _reader or by SslStream.
            return AvailableData > 0;
        }

        /// <summary>
        /// Waits until data is available to be read.
        /// </summary>
        /// <param name="timeout">The time to wait for available data.</param>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        private void WaitForAvailableData(TimeSpan timeout)
        {
            // With Timeout.InfiniteTimeSpan this spins until at least one byte is available.
            if (!SpinWait.SpinUntil(IsDataAvailable, timeout))
            {
                throw new TimeoutException("No data has become available to be read within the specified interval.");
            }
        }

        /// <summary>
        /// Checks whether the connection is still alive.
        /// </summary>
        /// <param name="state">The state of the connection.</param>
        /// <exception cref="ArgumentNullException">Thrown when the state is null.</exception>
        private void CheckAlive(object state)
        {
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }

            // The state must be the boxed (ConnectionChangedCallback, WaitHandle) tuple built in
            // RunCheckAlive; any other object fails this cast.
            var (changedCallback, waitHandle) = ((ConnectionChangedCallback, WaitHandle))state;
            
            var keepAliveInterval = KeepAliveInterval;
            var keepAliveTime = KeepAliveTime;
            // Poll takes microseconds and a TimeSpan tick is 100 ns, so the ticks are divided by
            // 10. For example, 5 s is 50,000,000 ticks, which gives 5,000,000 µs. The value is
            // capped at int.MaxValue, about 35.8 minutes, and -1 makes Poll wait indefinitely.
            var keepAliveMicroseconds = TimeSpan.Equals(keepAliveTime, Timeout.InfiniteTimeSpan) ? DefaultIntegerValue : Convert.ToInt32(Math.Min(keepAliveTime.Ticks / TicksPerMicrosecond, int.MaxValue));

            var connectionListen = true;
            // The cancellation token's wait handle is both the pause between checks and the exit
            // signal. WaitOne returns true once cancellation is requested, which ends the loop. A
            // changed callback that returns false also ends it.
            while (connectionListen && !waitHandle.WaitOne(keepAliveInterval))
            {
                // A client the socket reports as disconnected is treated as dead without probing.
                var isAlive = false;
                if (Connected)
                {
                    // Synchronize with the read() method
                    lock (_readerLock)
                    {
                        try
                        {
                            // Check for any incoming data
                            if (IsDataAvailable())
                            {
                                isAlive = true;
                            }
                            else
                            {
                                // Check for a closed connection
                                var socket = _client.Client;
                                if (socket == null)
                                {
                                    throw new InvalidOperationException("Client socket not available.");
                                }

                                // Poll in read mode also reports true when the peer has closed or
                                // reset the connection. No data was pending, so readable here
                                // points to a closed connection, and the zero-byte send below
                                // confirms it. Available is checked again because data may have
                                // arrived during Poll.
                                if (!socket.Poll(keepAliveMicroseconds, SelectMode.SelectRead) || IsDataAvailable())
                                {
                                    // The socket is not readable or data has arrived in the meantime
                                    isAlive = true;
                                }
                                else
                                {
                                    try
                                    {
                                        // Notifications within the socket of the connected client allow for interrupting a blocked send call with a valid exception
                                        var buffer = Array.Empty<byte>();
                                        socket.BeginSend(buffer, 0, 0, SocketFlags.None, Send, this);
                                        // If the probe is not completed within keepAliveTime,
                                        // isAlive stays false.
                                        if (_sendEvent.WaitOne(keepAliveTime))
                                        {
                                            isAlive = _isConnected;
                                        }
                                    }
                                    catch (SocketException socketException)
                                    {
                                        isAlive = IsConnected(socketException.SocketErrorCode);
                                    }
                                }
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // Disposal of the socket or stream during a check is reported as a
                            // dead connection. Dispose therefore may trigger the changed callback
                            // with false.
                            isAlive = false;
                        }
                    }
                }

                // The callback is invoked only when the state changes, not on every check.
                if (_isAlive ^ isAlive)
                {
                    connectionListen = changedCallback(isAlive);
                }

                _isAlive = isAlive;
            }
        }

        /// <summary>
        /// Calls the given error callback which is called when the keep-alive task has faulted.
        /// </summary>
        /// <param name="checkAliveTask">The keep-alive task which called the error callback.</param>
        /// <param name="state">The connection error callback.</param>
        /// <exception cref="ArgumentNullException">Thrown when the keep-alive task is null.</exception>
        private void CheckAliveFaulted(Task checkAliveTask, object state)
        {
            // The continuation receives the error callback as its state, and a null callback means
            // faults are not reported.
            var errorCallback = (ConnectionErrorCallback)state;
            if (errorCallback != null)
            {
                if (checkAliveTask == null)
                {
                    throw new ArgumentNullException(nameof(checkAliveTask));
                }

                if (checkAliveTask.IsFaulted)
                {
                    errorCallback(checkAliveTask.Exception);
                }
            }
        }

        /// <summary>
        /// Creates a new cancellation token which will be cancelable by a call to the Cancel... methods.
        /// </summary>
        /// <param name="cancellationToken">The optional cancellation token.</param>
        /// <returns>The created cancellation token.</returns>
        private CancellationToken CreateCancellationToken(CancellationToken? cancellationToken)
        {
            // Create a new cancellation token source
            // Dispose of an existing cancellation token source
            lock (_cancellationLock)
            {
                if (_cancellationTokenSource != null)
                {
                    // Without a new token the current source is reused, so repeated starts share a
                    // single cancellation.
                    if (!cancellationToken.HasValue)
                    {
                        return _cancellationTokenSource.Token;
                    }

                    // A supplied token replaces the previous source, and the old one is disposed
                    // first.
                    _cancellationTokenSource.Dispose();
                }

                _cancellationTokenSource = !cancellationToken.HasValue ? new CancellationTokenSource() : CreateCancellationTokenSource(cancellationToken.Value);
                return _cancellationTokenSource.Token;
            }
        }

        /// <summary>
        /// Runs the keep alive task.
        /// </summary>
        /// <param name="changedCallback">The connection changes callback.</param>
        /// <param name="errorCallback">The connection fails callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        private void RunCheckAlive(ConnectionChangedCallback changedCallback, ConnectionErrorCallback errorCallback, CancellationToken cancellationToken)
        {
            var taskScheduler = TaskScheduler.Default;
            // LongRunning gives the monitor a dedicated thread, because it blocks in WaitOne, Poll
            // and the probe wait for the whole connection lifetime. If the token is already
            // cancelled, the task ends as cancelled without running CheckAlive.
            _checkAliveTask = Task.Factory.StartNew(
                CheckAlive,
                (changedCallback, cancellationToken.WaitHandle),
                cancellationToken,
                TaskCreationOptions.LongRunning,
                taskScheduler
                );

            // The continuation uses CancellationToken.None so that cancelling the monitor's token
            // cannot stop a fault from being reported.
            _checkAliveFaultedTask = _checkAliveTask
                .ContinueWith(
                    CheckAliveFaulted,
                    errorCallback,
                    CancellationToken.None,
                    TaskContinuationOptions.OnlyOnFaulted,
                    taskScheduler
                );
        }

        /// <summary>
        /// Cancels the keep-alive task.
        /// </summary>
        private void CancelCheckAlive()
        {
            lock (_cancellationLock)
            {
                // A source already cancelled is not cancelled again.
                if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();
                }
            }
        }

        /// <summary>
        /// Attempts to read incoming data.
        /// </summary>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <returns>The incoming data.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public byte[] Read(TimeSpan timeout)
        {
            var buffer = new byte[ReceiveBufferSize];
            int count;
            lock (_readerLock)
            {
                // A read that outlasts the timeout is cancelled, so that it takes none of the data that arrives later
                using (var cancellationTokenSource = new CancellationTokenSource(timeout))
                {
                    try
                    {
                        // A token built from Timeout.InfiniteTimeSpan never cancels. Any other
                        // negative timeout makes the CancellationTokenSource constructor throw.
                        count = _stream.ReadAsync(buffer, 0, buffer.Length, cancellationTokenSource.Token).GetAwaiter().GetResult();
                    }
                    catch (OperationCanceledException)
                    {
                        throw new TimeoutException("No data has become available to be read within the specified interval.");
                    }
                }
            }

            // The buffer is trimmed to the bytes actually read. A count of 0 means the peer closed
            // the stream, and the result is then an empty array.
            Array.Resize(ref buffer, count);
            return buffer;
        }

        /// <summary>
        /// Attempts to read incoming data.
        /// </summary>
        /// <returns>The incoming data.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public byte[] Read()
        {
            return Read(Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Attempts to read incoming data.
        /// </summary>
        /// <param name="encoding">The encoding of the incoming data.</param>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <returns>The incoming data.</returns>
        /// <exception cref="ArgumentNullException">Thrown when the encoding is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public string Read(Encoding encoding, TimeSpan timeout)
        {
            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }
            
            return encoding.GetString(Read(timeout));
        }

        /// <summary>
        /// Attempts to read incoming data.
        /// </summary>
        /// <param name="encoding">The encoding of the incoming data.</param>
        /// <returns>The incoming data.</returns>
        /// <exception cref="ArgumentNullException">Thrown when the encoding is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public string Read(Encoding encoding)
        {
            return Read(encoding, Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Attempts to read a line of incoming data.
        /// </summary>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <returns>A line of incoming data.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public string ReadLine(TimeSpan timeout)
        {
            lock (_readerLock)
            {
                // The reader may hold lines that the socket no longer shows; a line that did not arrive within an earlier timeout is still being read
                var readLineTask = _readLineTask ?? _reader.ReadLineAsync();
                // WaitAny returns -1 on timeout.
                if (Task.WaitAny(new Task[] { readLineTask }, timeout) < 0)
                {
                    // The pending task is kept, so the next call resumes it instead of starting a
                    // second asynchronous read on the same StreamReader.
                    _readLineTask = readLineTask;
                    throw new TimeoutException("No data has become available to be read within the specified interval.");
                }

                // The pending task is cleared before its result is taken, so a faulted read throws
                // once and is not carried into the next call.
                _readLineTask = null;
                return readLineTask.GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Attempts to read a line of incoming data.
        /// </summary>
        /// <returns>A line of incoming data.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public string ReadLine()
        {
            return ReadLine(Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Attempts to read all incoming data.
        /// </summary>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <returns>A line of incoming data.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public string ReadToEnd(TimeSpan timeout)
        {
            // The wait happens outside the lock and only checks that the socket holds data; it
            // places no limit on how long ReadToEnd itself takes.
            WaitForAvailableData(timeout);

            lock (_readerLock)
            {
                // ReadToEnd returns only when the stream ends, which is when the peer closes its
                // side.
                return _reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Attempts to read all incoming data.
        /// </summary>
        /// <returns>A line of incoming data.</returns>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream reader has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support reading.</exception>
        /// <exception cref="TimeoutException">Thrown when no data has become available within the specified interval.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public string ReadToEnd()
        {
            return ReadToEnd(Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(byte[] data, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            lock (_writerLock)
            {
                // The token is passed both to WriteAsync and to the wait, so cancelling it can end
                // the wait even if the write does not observe it.
                _stream.WriteAsync(data, 0, data.Length, cancellationToken).WaitForCompletionAndCheckStatus(timeout, cancellationToken);
            }
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(byte[] data, TimeSpan timeout)
        {
            Write(data, timeout, CancellationToken.None);
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(byte[] data, CancellationToken cancellationToken)
        {
            Write(data, Timeout.InfiniteTimeSpan, cancellationToken);
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            lock (_writerLock)
            {
                // There is no timeout, so this blocks until the stream accepts all bytes.
                _stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="encoding">The encoding of the outgoing data.</param>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the encoding is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(string data, Encoding encoding, TimeSpan timeout, CancellationToken cancellationToken)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }

            Write(encoding.GetBytes(data), timeout, cancellationToken);
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="encoding">The encoding of the outgoing data.</param>
        /// <param name="timeout">The time to wait for new data.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the encoding is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(string data, Encoding encoding, TimeSpan timeout)
        {
            Write(data, encoding, timeout, CancellationToken.None);
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="encoding">The encoding of the outgoing data.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the encoding is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(string data, Encoding encoding, CancellationToken cancellationToken)
        {
            Write(data, encoding, Timeout.InfiniteTimeSpan, cancellationToken);
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="encoding">The encoding of the outgoing data.</param>
        /// <exception cref="ArgumentNullException">Thrown when the data is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown when the encoding is null.</exception>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void Write(string data, Encoding encoding)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            if (encoding == null)
            {
                throw new ArgumentNullException(nameof(encoding));
            }

            Write(encoding.GetBytes(data));
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <param name="timeout">The time to wait for writing the data.</param>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void WriteLine(string data, TimeSpan timeout)
        {
            lock (_writerLock)
            {
                // The line goes into the writer's buffer and reaches the peer only when the buffer
                // fills, on Flush, or when AutoFlush is set.
                _writer.WriteLineAsync(data).WaitForCompletionAndThrowException(timeout);
            }
        }

        /// <summary>
        /// Attempts to send the given data to the remote peer.
        /// </summary>
        /// <param name="data">The data to send.</param>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support writing.</exception>
        /// <exception cref="TimeoutException">Thrown when the client does not write the data within the specified time.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem or the connection is already busy.</exception>
        public void WriteLine(string data)
        {
            lock (_writerLock)
            {
                _writer.WriteLine(data);
            }
        }

        /// <summary>
        /// Attempts to clear all buffer of the underlying stream writer.
        /// </summary>
        /// <param name="timeout">The timeout span.</param>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support flushing.</exception>
        /// <exception cref="TimeoutException">Thrown when flushing has timed out.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem.</exception>
        public void Flush(TimeSpan timeout)
        {
            lock (_writerLock)
            {
                _writer.FlushAsync().WaitForCompletionAndThrowException(timeout);
            }
        }

        /// <summary>
        /// Attempts to clear all buffer of the underlying stream writer.
        /// </summary>
        /// <exception cref="ObjectDisposedException">Thrown when the underlying stream writer has been disposed.</exception>
        /// <exception cref="InvalidOperationException">Thrown when the underlying client connection does not support flushing.</exception>
        /// <exception cref="IOException">Thrown when there is a connectivity problem.</exception>
        public void Flush()
        {
            lock (_writerLock)
            {
                _writer.Flush();
            }
        }

        bool IKeepAliveConfigurator.KeepAliveRunning
        {
            get
            {
                lock (_checkAliveTaskLock)
                {
                    return KeepAliveRunning;
                }
            }
        }

        bool IKeepAliveProvider.CheckAlive(ConnectionChangedCallback changedCallback, ConnectionErrorCallback errorCallback, CancellationToken? cancellationToken)
        {
            if (changedCallback == null)
            {
                throw new ArgumentNullException(nameof(changedCallback));
            }

            lock (_checkAliveTaskLock)
            {
                // Both flags are checked under the same lock Dispose uses when it sets
                // _disposeStarted, so no monitor can start after disposal has begun.
                if (_disposeStarted || IsDisposed)
                {
                    DisposeHelper.ThrowObjectDisposedException(GetType());
                }

                // Only one monitor runs at a time. A completed, cancelled or faulted task allows a
                // new start.
                if (KeepAliveRunning)
                {
                    return false;
                }

                RunCheckAlive(changedCallback, errorCallback, CreateCancellationToken(cancellationToken));
                return true;
            }
        }
        
        /// <summary>
        /// Indicates whether the instance has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool IsDisposed
        {
            get => _isDisposed.SafeValue;
            set => _isDisposed.SafeValue = value;
        }
        
        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            var upgradeableReadLock = _isDisposed.ValueLock;
            // The upgradeable read lock lets only one thread run the disposal, and later calls
            // return at the flag check.
            upgradeableReadLock.EnterUpgradeableReadLock();
            try
            {
                if (_isDisposed.UnsafeValue)
                {
                    return;
                }
                
                if (disposing)
                {
                    // Cancellation and the dispose flag are set together under the start lock, so
                    // a concurrent CheckAlive either sees the flag or has already started a task
                    // whose token is now cancelled.
                    lock (_checkAliveTaskLock)
                    {
                        CancelCheckAlive();
                        _disposeStarted = true;
                    }

                    // The connection is closed before waiting on the monitor, so the monitor's
                    // socket calls end with ObjectDisposedException rather than keeping the wait
                    // open.
                    _client.Dispose();
                    _stream.Dispose();
                    _reader.Dispose();
                    _writer.Dispose();
                    // The monitor is waited for before the token source is disposed, because the
                    // monitor loop still waits on that source's wait handle.
                    if (_checkAliveTask != null)
                    {
                        _checkAliveTask.WaitForCompletion();
                    }

                    if (_checkAliveFaultedTask != null)
                    {
                        _checkAliveFaultedTask.WaitForCompletion();
                    }

                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Dispose();
                    }
                }

                // When disposing is false, only the flag is set and no resources are released.
                IsDisposed = true;
            }
            finally
            {
                upgradeableReadLock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Releases all resources used by the current instance of the <see cref="TcpClient"/> class.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }
    }
}
