using System;
using System.Diagnostics;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Protocols.Tcp.Communication.Security;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication
{
    /// <summary>
    /// Represents a TCP connection.
    /// </summary>
    public sealed class TcpConnection : IConnection<TcpClient>, IDisposable
    {
        /// <summary>
        /// The TCP client.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly TcpClient _client;

        /// <summary>
        /// Indicates whether the instance has been disposed.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool _isDisposed;

        TcpClient IConnection<TcpClient>.WebSocket => _client;

        /// <summary>
        /// Gets a value that indicates whether the current TCP connection use a secure connection.
        /// </summary>
        public bool IsSecured => _client.IsSecured;

        /// <summary>
        /// Gets a value that indicates whether certificate revocation list is checked during authentication.
        /// </summary>
        public bool CheckCertificateRevocationStatus => _client.CheckCertificateRevocationStatus;

        /// <summary>
        /// Gets a value that identifies the bulk encryption algorithm used by the current connection.
        /// </summary>
        public CipherAlgorithmType CipherAlgorithm => _client.CipherAlgorithm;

        /// <summary>
        /// Gets a value that identifies the strength of the cipher algorithm used by the current connection.
        /// </summary>
        public int CipherStrength => _client.CipherStrength;

        /// <summary>
        /// Gets a value that identifies the hashing algorithm used by the current connection.
        /// </summary>
        public HashAlgorithmType HashAlgorithm => _client.HashAlgorithm;

        /// <summary>
        /// Gets a value that identifies the strength of the hash algorithm used by the current connection.
        /// </summary>
        public int HashStrength => _client.HashStrength;

        /// <summary>
        /// Gets a value that indicates whether both server and client have been authenticated.
        /// </summary>
        public bool IsAuthenticated => _client.IsAuthenticated;

        /// <summary>
        /// Gets a value that indicates whether the data sent using the stream is encrypted by using the current encryption algorithm.
        /// </summary>
        public bool IsEncrypted => _client.IsEncrypted;

        /// <summary>
        /// Gets a value that indicates whether mutual authentication has been performed.
        /// </summary>
        public bool IsMutuallyAuthenticated => _client.IsMutuallyAuthenticated;

        /// <summary>
        /// Gets a value that indicates whether the data sent using the stream has been signed with a system certificate.
        /// </summary>
        public bool IsSigned => _client.IsSigned;

        /// <summary>
        /// Gets a value that identifies the key exchange algorithm used by the current connection.
        /// </summary>
        public ExchangeAlgorithmType KeyExchangeAlgorithm => _client.KeyExchangeAlgorithm;

        /// <summary>
        /// Gets a value that identifies the strength of the key exchange algorithm used by the current connection.
        /// </summary>
        public int KeyExchangeStrength => _client.KeyExchangeStrength;

        /// <summary>
        /// Gets the X509Certificate provided to the remote party for authentication.
        /// </summary>
        public X509Certificate LocalCertificate => _client.LocalCertificate;

        /// <summary>
        /// Gets the X509Certificate provided by the remote party for authentication.
        /// </summary>
        public X509Certificate RemoteCertificate => _client.RemoteCertificate;

        /// <summary>
        /// Gets a value that indicates the security protocol used to authenticate this connection.
        /// </summary>
        public SslProtocols SslProtocol => _client.SslProtocol;

        /// <summary>
        /// Gets a TransportContext object for the current SslStream.
        /// </summary>
        public TransportContext TransportContext => _client.TransportContext;

        /// <summary>
        /// Synchronizes access to the disposal state.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly object _isDisposedLock = new object();

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpConnection"/> class.
        /// </summary>
        /// <param name="client">The web socket client.</param>
        /// <exception cref="ArgumentNullException">Thrown when the client is null.</exception>
        internal TcpConnection(TcpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        private void Dispose(bool disposing)
        {
            lock (_isDisposedLock)
            {
                if (!_isDisposed)
                {
                    if (disposing)
                    {
                        // Free any other managed objects here.
                        _client.Dispose();
                    }
                }

                _isDisposed = true;
            }
        }

        #region IDisposable Support
        void IDisposable.Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
