using System.Net;
using System.Threading.Tasks;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Servers.Protocols.Http;
using Xunit;

namespace DorneTia.Tests
{
	public class HttpServerTests
	{
		[Fact]
		public async Task ServerOnARandomPortAnswersAClient()
		{
			using var server = new HttpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.ClientConnected += (_, e) =>
			{
				e.Client.MessageReceived += (_, m) => e.Client.SendDataAsync("echo " + m.Message);
				e.Client.ReceiveData();
			};
			server.Start();

			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			var message = Wait.For<string>(h => client.MessageReceived += (_, e) => h(e.Message));
			client.ReceiveData();
			await client.SendDataAsync("hello");

			Assert.Equal("echo hello", await message);
		}

		[Fact]
		public async Task ServerListensOnThePortItIsGiven()
		{
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using var server = new HttpSingleWebSocketServer(new WebSocketUri(WebSocketProtocol.WebSocket, IPAddress.Loopback, port));
			server.ClientConnected += (_, e) =>
			{
				e.Client.MessageReceived += (_, m) => e.Client.SendDataAsync("echo " + m.Message);
				e.Client.ReceiveData();
			};
			server.Start();

			Assert.Equal(port, server.Configuration.Uri.Port);
			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			var message = Wait.For<string>(h => client.MessageReceived += (_, e) => h(e.Message));
			client.ReceiveData();
			await client.SendDataAsync("hello");

			Assert.Equal("echo hello", await message);
		}
	}
}
