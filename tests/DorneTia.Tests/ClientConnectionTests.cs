using System;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using DorneTiaExtensionContainer;
using DorneTiaExtensionContainer.Communication;
using DorneTiaExtensionContainer.Communication.Connections;
using DorneTiaExtensionContainer.Communication.Data;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Servers.Protocols.Tcp;
using Xunit;

namespace DorneTia.Tests
{
	/// <summary>
	/// xUnit builds a new instance for each test, so every test gets its own loopback server and
	/// connection. Dispose closes the connection before the server.
	/// </summary>
	public sealed class ClientConnectionTests : IDisposable
	{
		private readonly TcpSingleWebSocketServer _server = new TcpSingleWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
		private readonly Task<WebSocketClientWithUri> _peer;
		private readonly ClientConnection _connection;

		public ClientConnectionTests()
		{
			// The handler is attached before Start so the connection made on the next lines cannot
			// be reported before anyone listens.
			_peer = Wait.For<WebSocketClientWithUri>(h => _server.ClientConnected += (_, e) => h(e.Client));
			_server.Start();
			_connection = new ClientConnection(WebSocketClientWithUri.Connect(_server.Configuration.Uri, Wait.Token), Program.Serialize, Program.Deserialize);
			_connection.Start();
		}

		public void Dispose()
		{
			_connection.Dispose();
			_server.Dispose();
		}

		private ClientRequest CreateRequest(TimeSpan timeout) =>
			new ClientRequest(Program.Serialize, new ClientCommand("System.Math", "Int32 Max(Int32, Int32)", null), null, timeout, null);

		[Fact]
		public async Task RequestCompletesWithThePeersResponseOfTheSameId()
		{
			var peer = await _peer;
			peer.MessageReceived += (_, e) =>
			{
				var request = JsonSerializer.Deserialize<RequestData>(e.Message, Program.SerializerOptions);
				request.command.returnValue = new TypedValueData(7, typeof(int), true);
				// The peer sends back the request it received, id included, and that id is what
				// pairs the response with the pending request.
				peer.SendDataAsync(Program.Serialize(new ResponseData { request = request }));
			};
			peer.ReceiveData();
			var request = CreateRequest(Wait.Timeout);

			var response = await _connection.SendAsync(request);

			Assert.Equal(request.Id, response!.Id);
			// The return value arrives as a JsonElement rather than the int that was sent, so it
			// is read back with GetInt32.
			Assert.Equal(7, ((JsonElement)response.Command.ReturnValue.Value).GetInt32());
		}

		[Fact]
		public async Task RequestWithoutAnAnswerTimesOut()
		{
			(await _peer).ReceiveData();

			await Assert.ThrowsAsync<TimeoutException>(() => _connection.SendAsync(CreateRequest(TimeSpan.FromMilliseconds(100))));
		}

		[Fact]
		public async Task PendingRequestEndsWhenTheConnectionCloses()
		{
			var peer = await _peer;
			peer.MessageReceived += (_, e) => peer.AbortAsync();
			peer.ReceiveData();

			// The request timeout is five minutes, so this TimeoutException must come from the
			// connection ending the pending request when the peer aborts. WaitAsync only bounds
			// the test, and its own timeout message does not mention the request.
			var error = await Assert.ThrowsAsync<TimeoutException>(() => _connection.SendAsync(CreateRequest(TimeSpan.FromMinutes(5))).WaitAsync(Wait.Timeout));
			Assert.Contains("request", error.Message);
		}

		[Fact]
		public async Task RequestOnAClosedConnectionIsRefused()
		{
			await _connection.AbortAsync();

			await Assert.ThrowsAsync<InvalidOperationException>(() => _connection.SendAsync(CreateRequest(Wait.Timeout)));
		}

		[Fact]
		public async Task MessageWithAnUnknownIdIsARequestReceived()
		{
			var received = Wait.For<ClientRequest>(h => _connection.RequestReceived += (_, e) => h(e.Request));

			// No pending request has this id, so the message is raised as an incoming request
			// rather than matched as a response.
			await (await _peer).SendDataAsync(Program.Serialize(new ResponseData { request = new RequestData { id = 4000, command = new CommandData { type = "T", method = "M" } } }));

			var request = await received;
			Assert.Equal(4000u, request.Id);
			Assert.Equal("T.M", request.Command.ToString());
		}
	}
}
