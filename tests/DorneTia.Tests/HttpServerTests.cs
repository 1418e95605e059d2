using System.Linq;
using System.Net;
using System.Threading.Tasks;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Communication;
using PluginWebSocket.Servers.Protocols.Http;
using Xunit;

namespace DorneTia.Tests
{
	public class HttpServerTests
	{
		private static async Task AssertAnswersAClientAsync(IHttpWebSocketServer server)
		{
			// Each connected client echoes, so a reply shows the server handed the connection to
			// ClientConnected.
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
			// Port 0 lets the system choose a free port, and the probe is stopped so the server
			// can bind that same port.
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			using var server = new HttpSingleWebSocketServer(new WebSocketUri(WebSocketProtocol.WebSocket, IPAddress.Loopback, port));

			await AssertAnswersAClientAsync(server);
			Assert.Equal(port, server.Configuration.Uri.Port);
		}

		[Fact]
		public void BoundedRandomNumbersLieFromZeroToTheirMaximum()
		{
			// 64 draws per width, each with maximum 10, must lie in 0 to 9, so the maximum itself
			// is never returned.
			var draws = Enumerable.Range(0, 64);

			Assert.All(draws.Select(_ => RandomGenerator.GetInt16(10)), value => Assert.InRange(value, 0, 9));
			Assert.All(draws.Select(_ => RandomGenerator.GetInt32(10)), value => Assert.InRange(value, 0, 9));
			Assert.All(draws.Select(_ => RandomGenerator.GetInt64(10)), value => Assert.InRange(value, 0, 9));
		}
	}
}
