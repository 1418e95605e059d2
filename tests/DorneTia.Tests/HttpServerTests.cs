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
		private static async Task AssertAnswersAClientAsync(IHttpWebSocketServer server)
		{
			server.ClientConnected += (_, e) => TcpServerTests.Echo(e.Client);
			server.Start();

			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			await TcpServerTests.AssertEchoedAsync(client, "hello");
		}

		[Fact]
		public async Task ServerOnARandomPortAnswersAClient()
		{
			using var server = new HttpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);

			await AssertAnswersAClientAsync(server);
		}

		[Fact]
		public async Task ServerListensOnThePortItIsGiven()
		{
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using var server = new HttpSingleWebSocketServer(new WebSocketUri(WebSocketProtocol.WebSocket, IPAddress.Loopback, port));

			await AssertAnswersAClientAsync(server);
			Assert.Equal(port, server.Configuration.Uri.Port);
		}
	}
}
