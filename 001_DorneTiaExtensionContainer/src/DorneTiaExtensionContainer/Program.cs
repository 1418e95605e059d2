using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Clients.Common;
using DorneTiaExtensionContainer.Communication;
using DorneTiaExtensionContainer.Communication.Connections;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer
{
    /// <summary>
    /// Starts the extension container: connects to the DorneTia server and executes its requests.
    /// </summary>
    internal static class Program
    {
        #region Fields

        /// <summary>
        /// The options that serialize the data structures, whose members are public fields.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions() { IncludeFields = true };

        /// <summary>
        /// The one host instance of each type whose methods are not static.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly ConcurrentDictionary<Type, object> Hosts = new ConcurrentDictionary<Type, object>();

        #endregion

        #region Methods

        /// <summary>
        /// Connects to the server and answers each request received until the connection is closed.
        /// </summary>
        /// <param name="args">The WebSocket URI of the server.</param>
        /// <returns>0 once the connection is closed; 2 without a URI.</returns>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: DorneTiaExtensionContainer <uri>   (ws://IP:port or wss://IP:port)");
                return 2;
            }

            WebSocketClientWithUri client = WebSocketClientWithUri.Connect(WebSocketUri.Parse(args[0]));
            client.CloseMode = WebSocketCloseMode.Close;

            using ManualResetEventSlim closed = new ManualResetEventSlim();
            using ClientConnection connection = new ClientConnection(client, Serialize, Deserialize);
            connection.ConnectionClosed += (sender, e) => closed.Set();
            connection.RequestReceived += (sender, e) => _ = connection.SendAsync(Execute(e.Request));
            connection.Start();
            closed.Wait();

            return 0;
        }

        /// <summary>
        /// Executes the command of a request on the host of its type and creates the response.
        /// </summary>
        /// <param name="request">The received request.</param>
        /// <returns>The response with the return value, or with the error that occurred.</returns>
        private static ClientResponse Execute(ClientRequest request)
        {
            ClientCommand command = request.Command;
            ClientError error = new ClientError(ClientError.NoError);
            try
            {
                Type type = Type.GetType(command.Type, true);
                MethodInfo method = type.GetMethods().FirstOrDefault(m => m.ToString() == command.Method) ?? throw new MissingMethodException(command.Type, command.Method);
                IDictionary<string, ClientTypedValue> commandArguments = command.Arguments;
                object[] arguments = method.GetParameters().Select(parameter => parameter.Name == ClientCommand.ParameterNameContext
                    ? request.Context
                    : commandArguments[parameter.Name].Value is JsonElement value ? value.Deserialize(parameter.ParameterType, SerializerOptions) : null).ToArray();
                object host = method.IsStatic ? null : Hosts.GetOrAdd(type, Activator.CreateInstance);
                object result = method.Invoke(host, BindingFlags.DoNotWrapExceptions, null, arguments, null);

                if (method.ReturnType != typeof(void))
                {
                    command.ReturnValue = ClientTypedValue.Create(result, method.ReturnType);
                }
            }
            catch (Exception exception)
            {
                error = exception;
            }

            return new ClientResponse(Serialize, new ClientRequest(Serialize, request.Id, command, request.Context), error);
        }

        /// <summary>
        /// Serializes the data of a request or a response.
        /// </summary>
        internal static string Serialize<T>(T data) => JsonSerializer.Serialize(data, SerializerOptions);

        /// <summary>
        /// Deserializes a message of the server.
        /// </summary>
        internal static ResponseData? Deserialize(string message) => JsonSerializer.Deserialize<ResponseData>(message, SerializerOptions);

        #endregion
    }
}
