using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using PluginWebSocket;
using PluginWebSocket.Clients;
using PluginWebSocket.Clients.Common;
using PluginWebSocket.Clients.Extensions;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Protocols.Tcp;
using PluginWebSocket.Servers.Protocols.Tcp.Communication.Security;
using Xunit;

namespace DorneTia.Tests
{
	public class TcpServerTests
	{
		/// <summary>
		/// Text comes back prefixed with "echo ", bytes come back reversed; receiving starts only
		/// after both handlers are attached.
		/// </summary>
		internal static void Echo(WebSocketClientWithUri client)
		{
			client.MessageReceived += (_, e) => client.SendDataAsync("echo " + e.Message);
			client.BytesReceived += (_, e) => client.SendDataAsync(e.Bytes.Reverse().ToArray());
			client.ReceiveData();
		}

		/// <summary>
		/// Subscribes before receiving and sending; receiveBufferSize goes to ReceiveData so
		/// callers can force small reads.
		/// </summary>
		internal static async Task AssertEchoedAsync(WebSocketClientWithUri client, string text, int receiveBufferSize = 16384)
		{
			var message = Wait.For<string>(h => client.MessageReceived += (_, e) => h(e.Message));
			client.ReceiveData(receiveBufferSize);
			await client.SendDataAsync(text);

			Assert.Equal("echo " + text, await message);
		}

		[Fact]
		public async Task MultiServerExchangesTextAndBinaryWithClientsConnectingAtOnce()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			var connected = new List<WebSocketClientWithUri>();
			server.ClientConnected += (_, e) =>
			{
				// ClientConnected may be raised concurrently for clients connecting at once.
				lock (connected)
					connected.Add(e.Client);
				Echo(e.Client);
			};
			server.Start();
			// This snapshot must still be empty after eight clients join, so Clients is expected
			// to return a copy, not a live view.
			var before = server.Clients;

			var clients = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => WebSocketClientWithUri.ConnectAsync(server.Configuration.Uri, Wait.Token)));
			foreach (var client in clients)
			{
				var message = Wait.For<string>(h => client.MessageReceived += (_, e) => h(e.Message));
				var bytes = Wait.For<byte[]>(h => client.BytesReceived += (_, e) => h(e.Bytes));
				client.ReceiveData();

				await client.SendDataAsync("hello");
				await client.SendDataAsync(new byte[] { 1, 2, 3 });

				Assert.Equal("echo hello", await message);
				Assert.Equal(new byte[] { 3, 2, 1 }, await bytes);
			}

			Assert.Equal(8, connected.Count);
			// Clients must hold the same clients in the order ClientConnected reported them.
			Assert.Equal(connected, server.Clients);
			Assert.Empty(before);
			foreach (var client in clients)
				client.Dispose();
		}

		[Fact]
		public async Task MultiServerLetsGoOfAClientThatHasClosed()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			// This handler is attached first, so the server side receives and can notice the
			// abort.
			server.ClientConnected += (_, e) => e.Client.ReceiveData();
			var connected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			server.Start();

			using (var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token))
			{
				var serverClient = await connected;
				// Only the close itself matters here; awaiting it makes sure the server has let go
				// before the next connection.
				var closed = Wait.For<bool>(h => serverClient.ConnectionClosed += (_, e) => h(e.Aborted));
				await client.AbortAsync();
				await closed;
			}

			var reconnected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			using var next = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			// Only the new client remains, so the aborted one was removed from Clients.
			Assert.Equal(new[] { await reconnected }, server.Clients);
		}

		[Fact]
		public async Task ClientConnectsOverIPv6ThroughTheServersUri()
		{
			// The server's URI must give the IPv6 address in a form a client can connect to.
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.IPv6Loopback);
			server.ClientConnected += (_, e) => Echo(e.Client);
			server.Start();

			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			await AssertEchoedAsync(client, "six");
		}

		[Fact]
		public void TextIsEncodedWithAByteOrderMarkOnlyWhenAsked()
		{
			// With the flag, the UTF-8 byte order mark EF BB BF precedes the text.
			Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a' }, WebSocketExtensions.EncodeMessage("a", true));
			Assert.Equal(new[] { (byte)'a' }, WebSocketExtensions.EncodeMessage("a", false));
		}

		[Fact]
		public async Task MessageLargerThanTheReceiveBufferArrivesWhole()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.ClientConnected += (_, e) => Echo(e.Client);
			server.Start();
			// 5000 characters through a 256-byte receive buffer take many reads, which must be
			// joined into one message.
			var text = new string('x', 5000);

			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			await AssertEchoedAsync(client, text, 256);
		}

		/// <summary>
		/// The client offers "first" before "second"; the test without a server choice relies on
		/// that order.
		/// </summary>
		private static async Task<WebSocketClientWithUri> ConnectWithSubProtocolsAsync(WebSocketUri uri)
		{
			var webSocket = new ClientWebSocket();
			webSocket.Options.AddSubProtocol("first");
			webSocket.Options.AddSubProtocol("second");
			await webSocket.ConnectAsync(new Uri(uri.ToString()), Wait.Token);
			return new WebSocketClientWithUri(webSocket, uri);
		}

		[Fact]
		public async Task SingleServerHoldsItsClientAndTakesANewOneOnceTheFirstHasClosed()
		{
			// IsReusable lets the single server accept another client after its first has closed.
			using var server = new TcpSingleWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback) { IsReusable = true };
			// The server picks the second offered sub-protocol, which the client must then report.
			server.AcceptingRequest += (_, e) => e.SubProtocol = "second";
			server.ClientConnected += (_, e) => e.Client.ReceiveData();
			var connected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			server.Start();

			using (var client = await ConnectWithSubProtocolsAsync(server.Configuration.Uri))
			{
				Assert.Equal("second", client.SubProtocol);
				var serverClient = await connected;
				Assert.Same(serverClient, server.Client);
				var closed = Wait.For<bool>(h => serverClient.ConnectionClosed += (_, e) => h(e.Aborted));
				await client.AbortAsync();
				await closed;
			}

			var reconnected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			using var next = await ConnectWithSubProtocolsAsync(server.Configuration.Uri);
			// After the reconnect, Client is the new connection, not the closed one.
			Assert.Same(await reconnected, server.Client);
		}

		[Fact]
		public async Task ServerThatNamesNoSubProtocolTakesTheClientsFirst()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.Start();

			using var client = await ConnectWithSubProtocolsAsync(server.Configuration.Uri);

			// With no AcceptingRequest handler, the client's first offered sub-protocol is taken.
			Assert.Equal("first", client.SubProtocol);
		}

		[Fact]
		public async Task DiagnosticsWriterGetsTheClientsLines()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.ClientConnected += (_, e) => Echo(e.Client);
			server.Start();
			var writer = new StringWriter();

			// With a writer, the client logs its constructor, sends, receives and the message
			// text.
			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, writer, Wait.Token);
			await AssertEchoedAsync(client, "ping");

			var lines = writer.ToString();
			Assert.Contains("Constructor", lines);
			Assert.Contains("SendMessage", lines);
			Assert.Contains("MessageReceived", lines);
			Assert.Contains("echo ping", lines);
		}

		[Fact]
		public async Task CheckAliveReportsAPeerThatAborted()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.AcceptingRequest += (_, e) =>
			{
				// A 50 ms interval lets the abort be noticed well within the ten-second wait.
				e.KeepAliveInterval = TimeSpan.FromMilliseconds(50);
				e.KeepAliveTime = TimeSpan.FromHours(1);
			};
			var connected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			server.Start();

			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			var serverClient = await connected;
			// Both events are subscribed before the abort: IsAlive must turn false and the close
			// must be reported as aborted.
			var changed = Wait.For<bool>(h => serverClient.ConnectionChanged += (_, e) => h(e.IsAlive));
			var closed = Wait.For<bool>(h => serverClient.ConnectionClosed += (_, e) => h(e.Aborted));
			// Before the abort the peer answers, so the check succeeds.
			Assert.True(serverClient.CheckAlive());

			await client.AbortAsync();

			Assert.False(await changed);
			Assert.True(await closed);
		}

		[Fact]
		public async Task StoppedServerAcceptsAgainOnceStarted()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.Start();
			// Stopping ends the accept loop with an exception reported through Error; awaiting it
			// makes sure the loop has ended before Start runs again.
			var retrieveEnded = Wait.For<Exception>(h => server.Error += (_, e) => h(e.Exception));
			server.Stop();
			await retrieveEnded;
			var connected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));

			server.Start();
			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);

			Assert.NotNull(await connected);
		}

		[Fact]
		public async Task PlainHttpRequestIsUnhandled()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			// A request without upgrade headers is passed on with its raw text still readable.
			var unhandled = Wait.For<string>(h => server.UnhandledRequest += (_, e) => h(e.Request.GetRequestMessage(Wait.Timeout)));
			server.Start();
			var uri = server.Configuration.Uri;

			using var socket = new TcpClient();
			await socket.ConnectAsync(uri.Address, uri.Port);
			await socket.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n"));

			Assert.StartsWith("GET / HTTP/1.1", await unhandled);
		}

		[Fact]
		public async Task HandshakeThatListsSeveralConnectionTokensIsAccepted()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			server.Start();
			var uri = server.Configuration.Uri;

			using var socket = new TcpClient();
			await socket.ConnectAsync(uri.Address, uri.Port);
			// Connection lists keep-alive before Upgrade, so the server must find the token within
			// the list; 101 is the switching-protocols status.
			await socket.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: keep-alive, Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n"));
			var response = new byte[256];
			var count = await socket.GetStream().ReadAsync(response, Wait.Token);

			Assert.StartsWith("HTTP/1.1 101", Encoding.ASCII.GetString(response, 0, count));
		}

		[Fact]
		public async Task ReadsThatTimedOutLeaveTheDataThatArrivesLaterToTheNextRead()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			using var peer = new TcpClient();
			await peer.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
			using var client = new PluginWebSocket.Servers.Protocols.Tcp.Communication.TcpClient(await listener.AcceptTcpClientAsync());
			listener.Stop();

			// The timed-out read must not consume data that arrives later; the next read returns
			// it.
			Assert.Throws<TimeoutException>(() => client.Read(TimeSpan.FromMilliseconds(50)));
			await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("later"));
			Assert.Equal("later", client.Read(Encoding.ASCII, Wait.Timeout));

			Assert.Throws<TimeoutException>(() => client.ReadLine(TimeSpan.FromMilliseconds(50)));
			// Two lines arrive in one write: ReadLine strips the CRLF and keeps the second line
			// for the next call.
			await peer.GetStream().WriteAsync(Encoding.ASCII.GetBytes("one\r\ntwo\r\n"));
			Assert.Equal("one", client.ReadLine(Wait.Timeout));
			Assert.Equal("two", client.ReadLine(TimeSpan.FromSeconds(1)));
		}

		[Fact]
		public async Task CloseHandshakeClosesBothSides()
		{
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocket, IPAddress.Loopback);
			var connected = Wait.For<WebSocketClientWithUri>(h => server.ClientConnected += (_, e) => h(e.Client));
			server.Start();
			using var client = WebSocketClientWithUri.Connect(server.Configuration.Uri, Wait.Token);
			var serverClient = await connected;
			// In this mode the server side answers the close, so both ends reach Closed.
			serverClient.CloseMode = WebSocketCloseMode.Close;
			var closeReceived = Wait.For<CloseReceivedEventArgs>(h => serverClient.CloseReceived += (_, e) => h(e));
			var serverClosed = Wait.For<bool>(h => serverClient.ConnectionClosed += (_, e) => h(e.Aborted));
			// Both sides must be receiving, or the close frames would never be read.
			serverClient.ReceiveData();
			client.ReceiveData();

			await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye").WaitAsync(Wait.Timeout);

			var received = await closeReceived;
			Assert.Equal(WebSocketCloseStatus.NormalClosure, received.CloseStatus);
			Assert.Equal("bye", received.CloseStatusDescription);
			// An orderly close is not reported as aborted.
			Assert.False(await serverClosed);
			Assert.Equal(WebSocketState.Closed, client.State);
			Assert.Equal(WebSocketState.Closed, serverClient.State);
		}

		[Fact]
		public async Task SecureServerEchoesOverTlsToClientsConnectingAtOnce()
		{
			// The self-signed certificate is valid from a day before now to a day after.
			using var key = RSA.Create(2048);
			var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
			// Loading from a PFX export gives a certificate whose private key SslStream can use,
			// which the one from CreateSelfSigned may not be on every platform.
			using var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
			using var server = new TcpMultiWebSocketServer(WebSocketProtocol.WebSocketSecure, IPAddress.Loopback);
			// The TLS certificate is supplied per connection through SecureConnection.
			server.SecureConnection += (_, e) => e.Configuration = new SslConfiguration(serverCertificate: certificate);
			server.ClientConnected += (_, e) => Echo(e.Client);
			server.Start();
			var uri = server.Configuration.Uri;

			async Task ConnectAndEchoAsync()
			{
				var webSocket = new ClientWebSocket();
				// The certificate is self-signed, so it is accepted only when its hash matches the
				// server's.
				webSocket.Options.RemoteCertificateValidationCallback = (_, remote, _, _) => remote!.GetCertHashString() == certificate.GetCertHashString();
				await webSocket.ConnectAsync(new Uri(uri.ToString()), Wait.Token);
				using var client = new WebSocketClientWithUri(webSocket, uri);
				await AssertEchoedAsync(client, "secret");
			}

			// Plain HTTP on the TLS port gets the connection closed (a read of 0 bytes), and later
			// TLS clients must still be served.
			using (var plain = new TcpClient())
			{
				await plain.ConnectAsync(uri.Address, uri.Port);
				await plain.GetStream().WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n"));
				Assert.Equal(0, await plain.GetStream().ReadAsync(new byte[256], Wait.Token));
			}
			await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => ConnectAndEchoAsync()));
		}
	}
}
