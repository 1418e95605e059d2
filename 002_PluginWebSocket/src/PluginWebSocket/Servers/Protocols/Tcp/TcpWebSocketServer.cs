/*
 * Builds a server-side System.Net.WebSockets.WebSocket over an accepted TCP client's network
 * stream and wraps it in a client object carrying the server URI. The runtime's framework
 * description selects which static factory on WebSocket to call and with which arguments. The
 * factory is found and invoked by reflection. A plain WebSocketClientWithUri is returned without a
 * writer, and a DiagnosticWebSocketClientWithUri with one.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using PluginWebSocket.Clients;
using PluginWebSocket.Servers.Protocols.Tcp.Communication;

namespace PluginWebSocket.Servers.Protocols.Tcp
{
    /// <summary>
    ///     Helper for WebSocket servers over TCP which converts accepted TCP clients into WebSocket clients.
    /// </summary>
    /// <seealso cref="TcpMultiWebSocketServer"/>
    /// <seealso cref="TcpSingleWebSocketServer"/>
    internal static class TcpWebSocketServer
    {
        /// <summary>
        ///     Converts a <see cref="TcpClient"/> to <see cref="WebSocketClient"/> instance.
        /// </summary>
        /// <param name="client">
        ///     Tcp client instance which should be converted.
        /// </param>
        /// <param name="uri">
        ///     The URI of the WebSocket client.
        /// </param>
        /// <param name="writer">
        ///     An optional writer for diagnostics output, or <see langword="null"/>.
        /// </param>
        /// <returns>
        ///     A<see cref="WebSocketClient"/>  instance which represents the converted client.
        /// </returns>
        public static WebSocketClientWithUri ConvertClient(TcpClient client,
                                                           WebSocketUri uri,
                                                           TextWriter writer)
        {
            // A null client is rejected before any of its properties are read.
            if (client == null)
            {
                throw new ArgumentNullException(nameof(client));
            }

            var frameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

            var type = typeof(WebSocket);
            string methodName;
            Type[] parameterTypes;
            object[] parameterValues;
            // The ".NET Framework" prefix must be tested first, because it also begins with
            // ".NET". In the other order, .NET Framework would take the CreateFromStream branch.
            if (frameworkDescription.StartsWith(WebSocketConstants.FrameworkDescriptionNetFramework,
                                                StringComparison.Ordinal))
            {
                // The buffer size is read once so the size argument and the buffer made from it
                // always match.
                var receiveBufferSize = client.ReceiveBufferSize;

                methodName = "CreateServerWebSocket";
                // GetMethod matches this exact parameter list, so its types and their order must
                // mirror the factory's signature.
                parameterTypes = new[]
                {
                    typeof(Stream),
                    typeof(string),
                    typeof(int),
                    typeof(TimeSpan),
                    typeof(ArraySegment<byte>)
                };
                // Values must follow the same order as parameterTypes, or Invoke fails with an
                // argument error.
                parameterValues = new object[]
                {
                    client.NetworkStream,
                    client.SubProtocol,
                    receiveBufferSize,
                    client.KeepAliveInterval,
                    WebSocket.CreateServerBuffer(receiveBufferSize)
                };
            }
            else if (frameworkDescription.StartsWith(WebSocketConstants.FrameworkDescriptionNet, StringComparison.Ordinal))
            {
                methodName = "CreateFromStream";
                parameterTypes = new[]
                {
                    typeof(Stream),
                    typeof(bool),
                    typeof(string),
                    typeof(TimeSpan)
                };
                // The true argument marks the socket as the server side of the connection.
                parameterValues = new object[]
                {
                    client.NetworkStream,
                    true,
                    client.SubProtocol,
                    client.KeepAliveInterval
                };
            }
            else
            {
                // Any other framework description stops here, before reflection is attempted.
                throw new NotSupportedException($"Creating an instance of type '{type}' from an instance of type '{typeof(TcpClient)}' is not supported on {frameworkDescription}.");
            }

            // Both Public and NonPublic are searched, so the factory is found whatever its
            // visibility.
            var method = type.GetMethod(methodName,
                                        System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.Public |
                                        System.Reflection.BindingFlags.Static,
                                        null,
                                        parameterTypes,
                                        null);
            if (method == null)
            {
                throw new MissingMethodException(type.FullName, methodName);
            }

            // If the factory throws, Invoke rethrows the error wrapped in a
            // TargetInvocationException. The `as` cast yields null if the result is not a
            // WebSocket.
            var webSocket = method.Invoke(null, parameterValues) as WebSocket;

            // The diagnostic client wraps the writer with TextWriter.Synchronized. It disposes the
            // writer when it is disposed with disposing set to true, so the caller hands over the
            // writer here.
            if (writer != null)
            {
                return new DiagnosticWebSocketClientWithUri(webSocket,
                                                            true,
                                                            client,
                                                            uri,
                                                            writer);
            }

            return new WebSocketClientWithUri(webSocket,
                                              true,
                                              client,
                                              uri);
        }
    }
}
