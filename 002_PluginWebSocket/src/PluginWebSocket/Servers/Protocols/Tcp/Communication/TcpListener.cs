using System;
using System.Net;
using System.Net.Sockets;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Servers.Protocols.Tcp.Communication
{
    /// <summary>
    /// Represents a TCP listener.
    /// </summary>
    internal sealed class TcpListener : System.Net.Sockets.TcpListener, IListener<TcpConfiguration, TcpRequest, TcpConnection, TcpClient>, IConfigurable<TcpConfiguration>
    {
        /// <summary>
        /// The additional listener configuration.
        /// </summary>
        public TcpConfiguration Configuration { get; }

        /// <summary>
        /// Gets a value indicating whether the listener is accepting new connections.
        /// </summary>
        public bool IsListening => Active;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcpListener"/> class which accepts requests on the specified port and IP address.
        /// </summary>
        /// <param name="protocol">The web socket protocol.</param>
        /// <param name="address">The local IP address.</param>
        /// <param name="port">The local port.</param>
        /// <exception cref="ArgumentNullException">Thrown when the address is null.</exception>
        public TcpListener(WebSocketProtocol protocol, IPAddress address, ushort port)
            : base(address ?? throw new ArgumentNullException(nameof(address)), port)
        {
            Configuration = new TcpConfiguration(this, protocol);
        }

        /// <summary>
        /// Closes the listener and thereby the underlying socket.
        /// </summary>
        public void Close()
        {
            // Stop closes only the listening socket; clients that were already accepted remain
            // open.
            Stop();
        }

        /// <summary>
        /// Aborts the listener and thereby the underlying socket.
        /// </summary>
        public void Abort()
        {
            Stop();
        }

        /// <summary>
        /// Starts an asynchronous request for a TCP client.
        /// </summary>
        /// <param name="callback">The delegate.</param>
        /// <param name="state">An object containing state information for this request.</param>
        /// <returns>An <see cref="IAsyncResult"/> object.</returns>
        public IAsyncResult BeginRetrieveRequest(AsyncCallback callback, object state)
        {
            return BeginAcceptTcpClient(callback, state);
        }
        
        /// <summary>
        /// Ends an asynchronous request for a TCP client.
        /// </summary>
        /// <param name="asyncResult">The async result which is returned by <see cref="BeginRetrieveRequest"/>.</param>
        /// <returns>A <see cref="TcpRequest"/>.</returns>
        public TcpRequest EndRetrieveRequest(IAsyncResult asyncResult)
        {
            // The accept is completed before the try block, so a failed accept leaves no socket to
            // close.
            var tcpClient = EndAcceptTcpClient(asyncResult);

            TcpClient socketClient;
            try
            {
                // For a secure listener, the state given to BeginRetrieveRequest must implement
                // ISecurable, which supplies the TLS configuration through Secure().
                if (Configuration.Uri.Protocol == WebSocketProtocol.WebSocketSecure)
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

                    if (!(asyncState is ISecurable securable))
                    {
                        throw new InvalidCastException(string.Format("Unable to cast object of type '{0}' to type '{1}'.", asyncState.GetType(), typeof(ISecurable)));
                    }

                    // The TLS handshake runs synchronously inside the TcpClient constructor, on
                    // the thread that ends the accept.
                    socketClient = new TcpClient(tcpClient, securable.Secure());
                }
                else
                {
                    socketClient = new TcpClient(tcpClient);
                }
            }
            catch
            {
                // Any failure, including a failed handshake, closes the accepted socket before the
                // exception is rethrown.
                tcpClient.Close();
                throw;
            }

            return new TcpRequest(socketClient);
        }

        void IListener<TcpConfiguration, TcpRequest, TcpConnection, TcpClient>.Start()
        {
            Start();
        }

        void IListener<TcpConfiguration, TcpRequest, TcpConnection, TcpClient>.Stop()
        {
            Stop();
        }
    }
}
