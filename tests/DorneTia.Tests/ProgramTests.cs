using System;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Tasks;
using DorneTiaExtensionContainer;
using DorneTiaExtensionContainer.Communication;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Servers.Protocols.Tcp;
using Xunit;

namespace DorneTia.Tests
{
	public class ProgramTests
	{
		private static async Task<JsonElement> AskAsync(WebSocketClientWithUri container, string request)
		{
			// The handler is attached before sending so a quick answer is not missed; earlier
			// handlers stay attached but only complete their own finished tasks.
			var answer = Wait.For<string>(h => container.MessageReceived += (_, e) => h(e.Message));
			await container.SendDataAsync(request);
			return JsonDocument.Parse(await answer).RootElement;
		}

		[Fact]
		public async Task ContainerAnswersRequestsUntilTheServerCloses()
		{
			using var server = new TcpSingleWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			var connected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			server.Start();
			// Main runs off the test thread and connects to the URI given as its only argument, so
			// the server's client is the container.
			var run = Task.Run(() => Program.Main(new[] { server.Configuration.Uri.ToString() }));
			var container = await connected;
			// Without receiving, the container's answers would never raise MessageReceived.
			container.ReceiveData();

			var max = await AskAsync(container, """{"request":{"id":2,"command":{"type":"System.Math","method":"Int32 Max(Int32, Int32)","arguments":{"val1":{"type":"Int32","value":3},"val2":{"type":"Int32","value":5}}}}}""");
			Assert.Equal(2, max.GetProperty("request").GetProperty("id").GetInt32());
			Assert.Equal(5, max.GetProperty("request").GetProperty("command").GetProperty("returnValue").GetProperty("value").GetInt32());
			Assert.Equal(ClientError.NoError, max.GetProperty("error").GetProperty("code").GetInt32());

			// An unknown method still answers with the request id, an error code other than
			// NoError and a message naming the method.
			var missing = await AskAsync(container, """{"request":{"id":4,"command":{"type":"System.Math","method":"Int32 Nothing(Int32)","arguments":{}}}}""");
			Assert.Equal(4, missing.GetProperty("request").GetProperty("id").GetInt32());
			Assert.NotEqual(ClientError.NoError, missing.GetProperty("error").GetProperty("code").GetInt32());
			Assert.Contains("Nothing", missing.GetProperty("error").GetProperty("message").GetString());

			// Both requests name the same type, so they act on one list kept between requests: two
			// adds give a count of 2, and a void method returns a null returnValue.
			const string add = """{"request":{"id":6,"command":{"type":"System.Collections.Generic.List`1[System.Int32]","method":"Void Add(Int32)","arguments":{"item":{"type":"Int32","value":1}}}}}""";
			Assert.Equal(JsonValueKind.Null, (await AskAsync(container, add)).GetProperty("request").GetProperty("command").GetProperty("returnValue").ValueKind);
			await AskAsync(container, add);
			var count = await AskAsync(container, """{"request":{"id":8,"command":{"type":"System.Collections.Generic.List`1[System.Int32]","method":"Int32 get_Count()"}}}""");
			Assert.Equal(2, count.GetProperty("request").GetProperty("command").GetProperty("returnValue").GetProperty("value").GetInt32());

			// Closing from this side ends Main with exit code 0.
			await container.CloseAsync(WebSocketCloseStatus.NormalClosure, "done");
			Assert.Equal(0, await run.WaitAsync(Wait.Timeout));
		}

		[Fact]
		public void StartWithoutAUriIsAUsageError()
		{
			// No URI argument returns exit code 2.
			Assert.Equal(2, Program.Main(Array.Empty<string>()));
		}
	}
}
