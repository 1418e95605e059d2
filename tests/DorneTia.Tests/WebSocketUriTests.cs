using System.Net;
using System.Net.Sockets;
using PluginWebSocket;
using Xunit;

namespace DorneTia.Tests
{
	public class WebSocketUriTests
	{
		/// <summary>
		/// The text must round-trip exactly, including the port and the brackets around an IPv6
		/// address.
		/// </summary>
		[Theory]
		[InlineData("ws://127.0.0.1:8123", WebSocketProtocol.WebSocket)]
		[InlineData("wss://10.1.2.3:443", WebSocketProtocol.WebSocketSecure)]
		[InlineData("ws://[::1]:8123", WebSocketProtocol.WebSocket)]
		public void ParseAndToStringRoundTrip(string text, WebSocketProtocol protocol)
		{
			var uri = WebSocketUri.Parse(text);

			Assert.Equal(protocol, uri.Protocol);
			Assert.Equal(text, uri.ToString());
			Assert.True(WebSocketUri.TryParse(uri.ToString(), out var again));
			Assert.Equal(uri, again);
		}

		[Fact]
		public void TryParseRefusesAnotherScheme()
		{
			Assert.False(WebSocketUri.TryParse("http://127.0.0.1:80", out var uri));
			// On failure the out value is left at default.
			Assert.Equal(default, uri);
		}

		[Fact]
		public void ResolveAddressTakesAnAddressAsItIsGiven()
		{
			// A literal address is returned as given, even though IPv4 is listed first.
			Assert.Equal(IPAddress.IPv6Loopback, WebSocketUri.ResolveAddress("::1", new[] { AddressFamily.InterNetwork, AddressFamily.InterNetworkV6 }));
		}
	}
}
