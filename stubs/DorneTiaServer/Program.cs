// A plain stand-in for the DorneTia HMI server, the host program that starts extension containers
// and sends them requests; that server is not rebuilt here. This one listens with the project's own
// TcpSingleWebSocketServer, sends the connected container each line typed on standard input (a
// request message) and prints each message that comes back. End of input closes the connection.
using System;
using System.Net.WebSockets;
using System.Threading.Tasks;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Servers.Protocols.Tcp;

namespace DorneTiaServer
{
    internal static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: DorneTiaServer <uri>   (ws://127.0.0.1:PORT)");
                return 2;
            }

            using TcpSingleWebSocketServer server = new TcpSingleWebSocketServer(WebSocketUri.Parse(args[0]));
            TaskCompletionSource<WebSocketClientWithUri> connected = new TaskCompletionSource<WebSocketClientWithUri>();
            server.ClientConnected += (sender, e) => connected.TrySetResult(e.Client);
            server.Start();
            Console.WriteLine("Listening on " + server.Configuration.Uri);

            WebSocketClientWithUri container = await connected.Task;
            container.MessageReceived += (sender, e) => Console.WriteLine(e.Message);
            container.ReceiveData();
            Console.WriteLine("Container connected");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                await container.SendDataAsync(line);
            }

            await container.CloseAsync(WebSocketCloseStatus.NormalClosure, "End of input");
            return 0;
        }
    }
}
