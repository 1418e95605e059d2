using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Collections.Generic;

namespace PluginWebSocket
{
    /// <summary>
    ///     Represents a WebSocket URI consisting of a WebSocket protocol, an IP address and a port.
    /// </summary>
    public struct WebSocketUri : IEquatable<WebSocketUri>
    {
        /// <summary>
        ///     Gets the WebSocket protocol.
        /// </summary>
        public WebSocketProtocol Protocol { get; }

        /// <summary>
        ///     Gets the IP address.
        /// </summary>
        public IPAddress Address { get; }

        /// <summary>
        ///     Gets the port.
        /// </summary>
        public ushort Port { get; }


        /// <summary>
        /// ToString writes these identifiers back out, so parsing and formatting stay consistent
        /// only while both use the same spelling.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string IdentifierWebSocketProtocol = "ws";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string IdentifierWebSocketSecureProtocol = "wss";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const string UriSeparatorProtocolIp = "://";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const char UriSeparatorIpPort = ':';

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     WebSocket protocol and the specified address and port number.
        /// </summary>
        /// <param name="protocol">
        ///     The WebSocket protocol, both plain or secure.
        /// </param>
        /// <param name="address">
        ///     The IP address.
        /// </param>
        /// <param name="port">
        ///     The port number associated with the address, or 0 to specify any available port. port is
        ///     in host order.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     The <paramref name="address"/> is <see langword="null"/>.
        /// </exception>
        public WebSocketUri(WebSocketProtocol protocol, IPAddress address, ushort port)
        {
            Protocol = protocol;
            // Port 0 is stored as given and means any available port. Only the address is checked.
            // A Protocol outside the enum is also stored, and ToString later rejects it.
            Address = address ?? throw new ArgumentNullException(nameof(address));
            Port = port;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     WebSocket protocol and the specified address string and port number.
        /// </summary>
        /// <param name="address">
        ///     A string that contains an <see cref="IPAddress"/> in dotted-quad notation for IPv4 and in
        ///     colon-hexadecimal notation for IPv6.
        /// </param>
        /// <inheritdoc/>
        /// <exception cref="FormatException">
        ///     The <paramref name="address"/> parameter is not a valid IP address.
        /// </exception>
        public WebSocketUri(WebSocketProtocol protocol, string address, ushort port) : this(protocol,
                                                                                            IPAddress.Parse(address),
                                                                                            port)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     WebSocket protocol, the specified hostname or address string and address familiy, and the
        ///     specified port number.
        /// </summary>
        /// <param name="hostNameOrAddress">
        ///     A string that contains an <see cref="IPAddress"/> in dotted-quad notation for IPv4 and in
        ///     colon-hexadecimal notation for IPv6, or a hostname resolvable within the current domain.
        /// </param>
        /// <param name="addressFamily">
        ///     The type of address to use if <paramref name="hostNameOrAddress"/> does not identify an address.
        /// </param>
        /// <inheritdoc cref="WebSocketUri.WebSocketUri(WebSocketProtocol, string, ushort)" path="/param[@name='port']"/>
        /// <exception cref="ArgumentNullException">
        ///     The <paramref name="hostNameOrAddress"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="SocketException">
        ///     <list type="bullet">
        ///         <item>
        ///             <term>An error was encountered when resolving the <paramref name="hostNameOrAddress"/>
        ///                 parameter.</term>
        ///         </item>
        ///         <item>
        ///             <term>None of the IP addresses associated with the <paramref name="hostNameOrAddress"/>
        ///                 parameter are suitable for the <paramref name="addressFamily"/> address family.</term>
        ///         </item>
        ///     </list>
        /// </exception>
        public WebSocketUri(WebSocketProtocol protocol,
                            string hostNameOrAddress,
                            AddressFamily addressFamily,
                            ushort port)
                            : this(protocol,
                                   ResolveAddress(hostNameOrAddress,
                                                  new[]
                                                  {
                                                      addressFamily
                                                  }),
                                   port)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     WebSocket protocol, the specified hostname or address string and IPv4 address familiy <i>or</i>
        ///     IPv6 address family, and the specified port number.
        /// </summary>
        /// <param name="addressFamilies">
        ///     The types of addresses to use if <paramref name="hostNameOrAddress"/> does not identify an address
        ///     ordered by priority.
        /// </param>
        /// <inheritdoc cref="WebSocketUri.WebSocketUri(WebSocketProtocol, string, AddressFamily, ushort)"/>
        public WebSocketUri(WebSocketProtocol protocol,
                            string hostNameOrAddress,
                            IEnumerable<AddressFamily> addressFamilies,
                            ushort port)
                            : this(protocol,
                                   ResolveAddress(hostNameOrAddress,
                                                  addressFamilies),
                                   port)
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     WebSocket protocol, the specified address and port number as
        ///     <see cref="System.Net.EndPoint"/>.
        /// </summary>
        /// <param name="endpoint">
        ///     An<see cref="IPEndPoint"/> that represents the local or remote network address to which to
        ///     convert.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     The <paramref name="endpoint"/> is <see langword="null"/>.
        /// </exception>
        public WebSocketUri(WebSocketProtocol protocol, IPEndPoint endpoint) : this(protocol,
                                                                                    GetAddress(endpoint),
                                                                                    Convert.ToUInt16(GetPort(endpoint)))
        {
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     absolute WebSocket URI.
        /// </summary>
        /// <param name="uri">
        ///     An absolute WebSocket URI string.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     The <paramref name="uri"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     <paramref name="uri"/> contains an unrecognized Protocol.
        /// </exception>
        public WebSocketUri(Uri uri)
        {
            // This check is needed because reading uri.Scheme below would otherwise throw
            // NullReferenceException instead of ArgumentNullException.
            if (uri == null)
            {
                throw new ArgumentNullException(nameof(uri));
            }


            switch (uri.Scheme)
            {
                case IdentifierWebSocketProtocol:
                    Protocol = WebSocketProtocol.WebSocket;
                    break;

                case IdentifierWebSocketSecureProtocol:
                    Protocol = WebSocketProtocol.WebSocketSecure;
                    break;

                default:
                    throw new ArgumentException("The specified URI does not identify a WebSocket " +
                                                $"protocol: {uri}",
                                                nameof(uri));
            }

            // Only an IP literal is accepted as host. A host name such as localhost makes
            // IPAddress.Parse throw FormatException, because no DNS lookup is done here. Path,
            // query and fragment are dropped.
            Address = IPAddress.Parse(uri.Host);
            // Uri reports -1 when there is no port and the scheme has no default one.
            // Convert.ToUInt16 then throws OverflowException instead of storing a port.
            Port = Convert.ToUInt16(uri.Port);
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="WebSocketUri"/> structure using the specified
        ///     absolute WebSocket URI string.
        /// </summary>
        /// <param name="uri">
        ///     An absolute WebSocket URI string.
        /// </param>
        /// <exception cref="ArgumentNullException">
        ///     The <paramref name="uri"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="ArgumentException">
        ///     <paramref name="uri"/> contains an unrecognized Protocol.
        /// </exception>
        public WebSocketUri(string uri) : this(new Uri(uri))
        {
        }


        /// <summary>
        /// Returns the first unicast address of the interface, best-ranked family first, or null
        /// when none fits. An interface without a gateway never yields an address, whatever
        /// addresses it has.
        /// </summary>
        private static IPAddress GetLocalAddressCore(IPInterfaceProperties properties,
                                                     IEnumerable<AddressFamily> addressFamilies)
        {
            if (properties != null)
            {
                var gateways = properties.GatewayAddresses;
                if (gateways != null && gateways.Count > 0)
                {
                    // OrderBy is stable and sorts null keys first. With no families every key is
                    // null, so the interface's own order is kept and its first address is
                    // returned.
                    foreach (var unicast in properties.UnicastAddresses.OrderBy(unicast => GetPriority(unicast.Address, addressFamilies)))
                    {
                        var address = unicast.Address;

                        // A null family list accepts any family. An empty one accepts none, so
                        // every address is skipped and null is returned.
                        if (addressFamilies == null)
                        {
                            return address;
                        }

                        // Listed families sort first and unlisted ones sort last, so the first
                        // address whose family is listed here is also the best-ranked match.
                        var currentAddressFamily = address.AddressFamily;
                        foreach (var addressFamily in addressFamilies)
                        {
                            if (currentAddressFamily == addressFamily)
                            {
                                return address;
                            }
                        }
                    }
                }
            }


            return null;
        }

        /// <summary>
        /// Example with families [InterNetworkV6, InterNetwork]: an IPv6 address gets 0, an IPv4
        /// address 1, and any other family 2, the full count, so it sorts after every listed
        /// family. The family sequence is enumerated once per address and again by the callers, so
        /// it must yield the same items each time.
        /// </summary>
        private static int? GetPriority(IPAddress address, IEnumerable<AddressFamily> addressFamilies)
        {
            // The number of families listed before the address's own: the lower, the higher its priority.
            return addressFamilies?.TakeWhile(addressFamily => addressFamily != address.AddressFamily).Count();
        }

        /// <summary>
        /// A constructor cannot run statements before chaining to this(...), so the endpoint
        /// constructor's null checks live in these helpers. GetAddress is evaluated first and
        /// throws before GetPort is reached.
        /// </summary>
        private static IPAddress GetAddress(IPEndPoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            return endpoint.Address;
        }

        /// <summary>
        /// IPEndPoint keeps its port within 0 to 65535, so the Convert.ToUInt16 in the endpoint
        /// constructor cannot overflow.
        /// </summary>
        private static int GetPort(IPEndPoint endpoint)
        {
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint));
            }

            return endpoint.Port;
        }

        /// <summary>
        ///     Gets the fist local <see cref="IPAddress"/> of the specified interface types and
        ///     <see cref="AddressFamily"/>es.
        /// </summary>
        /// <param name="networkInterfaceTypes">
        ///     The network interface type(s) to check.<br/>
        ///     <br/>
        ///     Specify <see langword="null"/> to check all interface types.
        /// </param>
        /// <param name="addressFamilies">
        ///     The types of addresses to use ordered by priority.<br/>
        ///     <br/>
        ///     Specify <see langword="null"/> to use every found address.
        /// </param>
        /// <returns>
        ///     An<see cref="IPAddress"/> with the matching properties.
        /// </returns>
        /// <exception cref="SocketException">
        ///     Local <see cref="IPAddress"/> associated with the <paramref name="networkInterfaceTypes"/>
        ///     parameter <i>and</i> associated with the <paramref name="addressFamilies"/> address family were
        ///     not found.
        /// </exception>
        public static IPAddress GetLocalAddress(IEnumerable<NetworkInterfaceType> networkInterfaceTypes,
                                                IEnumerable<AddressFamily> addressFamilies)
        {
            // Interfaces are tried in the order the system lists them, and the first with a match
            // wins. So interface order outranks family priority: an IPv4 address on an earlier
            // interface is returned even if IPv6 is ranked first and a later interface has one.
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                var interfaceProperties = networkInterface.GetIPProperties();
                if (networkInterfaceTypes == null)
                {
                    var interfaceAddress = GetLocalAddressCore(interfaceProperties, addressFamilies);
                    if (interfaceAddress != null)
                    {
                        return interfaceAddress;
                    }
                }
                else
                {
                    var networkInterfaceType = networkInterface.NetworkInterfaceType;
                    // The type list only filters; its order does not rank interfaces. An empty
                    // list matches no interface and always ends in the exception below.
                    foreach (var currentInterfaceType in networkInterfaceTypes)
                    {
                        if (networkInterfaceType == currentInterfaceType)
                        {
                            var interfaceAddress = GetLocalAddressCore(interfaceProperties,
                                                                       addressFamilies);
                            if (interfaceAddress != null)
                            {
                                return interfaceAddress;
                            }
                        }
                    }
                }
            }

            // Reached when no interface of the wanted types has both a gateway and an address of a
            // wanted family.
            throw new SocketException(Convert.ToInt32(SocketError.AddressNotAvailable));
        }

        /// <inheritdoc
        ///     cref="WebSocketUri.GetLocalAddress(IEnumerable{NetworkInterfaceType}, IEnumerable{AddressFamily})" 
        /// />
        /// <param name="networkInterfaceTypes"/>
        /// <remarks>
        ///     The method uses only <see cref="AddressFamily.InterNetwork"/>.
        /// </remarks>
        public static IPAddress GetLocalAddress(IEnumerable<NetworkInterfaceType> networkInterfaceTypes)
        {
            // Only IPv4 is requested, so a machine with only IPv6 addresses on its gateway
            // interfaces gets the exception.
            return GetLocalAddress(networkInterfaceTypes,
                                   new[]
                                   {
                                       AddressFamily.InterNetwork
                                   });
        }

        /// <summary>
        ///     Gets the fist local <see cref="IPAddress"/> of <see cref="NetworkInterfaceType.Ethernet"/> and
        ///     <see cref="NetworkInterfaceType.Wireless80211"/> and specified
        ///     <see cref="AddressFamily"/>es.
        /// </summary>
        /// <inheritdoc cref="WebSocketUri.GetLocalAddress(IEnumerable{NetworkInterfaceType},IEnumerable{AddressFamily})"/>
        public static IPAddress GetLocalAddress(IEnumerable<AddressFamily> addressFamilies)
        {
            // Only Ethernet and Wi-Fi are searched. Loopback, tunnel and other interface types are
            // never searched by this overload.
            return GetLocalAddress(new[]
                                   {
                                       NetworkInterfaceType.Ethernet,
                                       NetworkInterfaceType.Wireless80211
                                   },
                                   addressFamilies);
        }

        /// <summary>
        ///     Gets the fist local <see cref="IPAddress"/> of <see cref="NetworkInterfaceType.Ethernet"/> and
        ///     <see cref="NetworkInterfaceType.Wireless80211"/> and <see cref="AddressFamily.InterNetwork"/>.
        /// </summary>
        /// <remarks>
        ///     The method uses only the network interface types and assumes you have a IPv4 address only.
        /// </remarks>
        /// <returns><inheritdoc cref="WebSocketUri.GetLocalAddress(IEnumerable{NetworkInterfaceType},IEnumerable{AddressFamily})"/></returns>
        /// <seealso cref="WebSocketUri.GetLocalAddress(IEnumerable{NetworkInterfaceType},IEnumerable{AddressFamily})"/>
        public static IPAddress GetLocalAddress()
        {
            return GetLocalAddress(new[]
                                   {
                                       NetworkInterfaceType.Ethernet,
                                       NetworkInterfaceType.Wireless80211
                                   },
                                   new[]
                                   {
                                       AddressFamily.InterNetwork
                                   });
        }

        /// <summary>
        ///     Resolves a host name or address into an <see cref="IPAddress"/> instance of the matching
        ///     <see cref="AddressFamily"/>.
        /// </summary>
        /// <param name="hostNameOrAddress">
        ///     A string that contains an <see cref="IPAddress"/> in dotted-quad notation for IPv4 and in
        ///     colon-hexadecimal notation for IPv6, or a hostname resolvable within the current domain.
        /// </param>
        /// <param name="addressFamilies">
        ///     The types of addresses to use if <paramref name="hostNameOrAddress" /> does not identify
        ///     an address ordered by priority.<br/>
        ///     <br/>
        ///     Specify <see langword="null"/> to uses every found address.
        /// </param>
        /// <returns>
        ///     An<see cref="IPAddress"/> with the matching <see cref="AddressFamily"/>.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        ///     The <paramref name="hostNameOrAddress"/> is <see langword="null"/>.
        /// </exception>
        /// <exception cref="SocketException">
        ///     <list>
        ///         <item>
        ///             <term>An error was encountered when resolving the<paramref name="hostNameOrAddress"/>
        ///                 parameter.</term>
        ///         </item>
        ///         <item>
        ///             <term>None of the IP addresses associated with the
        ///                 <paramref name="hostNameOrAddress"/> are suitable for the
        ///                 <paramref name="addressFamilies"/> address families.</term>
        ///         </item>
        ///     </list>
        /// </exception>
        /// <seealso cref="WebSocketUri.ResolveAddress(string)"/>
        public static IPAddress ResolveAddress(string hostNameOrAddress,
                                               IEnumerable<AddressFamily> addressFamilies)
        {
            // Dns.GetHostAddresses returns an IP literal without a lookup, but the family filter
            // below still applies to it. For example, "::1" with the IPv4-only list throws
            // AddressFamilyNotSupported. A null string throws ArgumentNullException here.
            var addresses = Dns.GetHostAddresses(hostNameOrAddress);
            if (addresses == null)
            {
                throw new SocketException(Convert.ToInt32(SocketError.HostNotFound));
            }

            // Sorting by priority makes the first match the best-ranked one. For a host with both
            // A and AAAA records and families [InterNetworkV6, InterNetwork], the IPv6 address is
            // returned. With null families the DNS order is kept and the first address wins.
            foreach (var address in addresses.OrderBy(address => GetPriority(address, addressFamilies)))
            {
                if (addressFamilies == null)
                {
                    return address;
                }

                var addressFamily = address.AddressFamily;
                foreach (var currentAddressFamily in addressFamilies)
                {
                    if (addressFamily == currentAddressFamily)
                    {
                        return address;
                    }
                }
            }

            // Also reached for an empty family list, since it accepts no family.
            throw new SocketException(Convert.ToInt32(SocketError.AddressFamilyNotSupported));
        }

        /// <summary>
        ///     Resolves a host name or address into an <see cref="IPAddress"/>
        ///     <see cref="AddressFamily.InterNetwork"/>.
        /// </summary>
        /// <remarks>
        ///     The method assumes you have a IPv4 address only.
        /// </remarks>
        /// <returns>
        ///     <inheritdoc
        ///         cref="WebSocketUri.ResolveAddress(string, IEnumerable{AddressFamily})"
        ///         path="returns"
        ///     />
        /// </returns>
        /// <inheritdoc cref="WebSocketUri.ResolveAddress(string, IEnumerable{AddressFamily})"/>
        /// <exception cref="SocketException">
        ///     <list>
        ///         <item>
        ///             <term>An error was encountered when resolving the<paramref name="hostNameOrAddress"/>
        ///                 parameter.</term>
        ///         </item>
        ///         <item>
        ///             <term>None of the IP addresses of the
        ///                 <paramref name="hostNameOrAddress"/> are <see cref="AddressFamily.InterNetwork"/>.</term>
        ///         </item>
        ///     </list>
        /// </exception>
        /// <seealso cref="WebSocketUri.ResolveAddress(string, IEnumerable{AddressFamily})"/>
        public static IPAddress ResolveAddress(string hostNameOrAddress) => ResolveAddress(hostNameOrAddress,
            new[]
            {
                AddressFamily.InterNetwork
            });

        /// <summary>
        ///     Converts a string to a <see cref="WebSocketUri"/> instance.
        /// </summary>
        /// <param name="uri">A WebSocket URI string.</param>
        /// <inheritdoc cref="WebSocketUri.WebSocketUri(string)"/>
        public static WebSocketUri Parse(string uri) => new WebSocketUri(uri);

        /// <inheritdoc cref="WebSocketUri.Parse(string)"/>
        /// <param name="uriString" />
        /// <param name="uri">
        ///     When this method returns, contains a<see cref="WebSocketUri"/> instance equivalent to the
        ///     uri contained in <paramref name="uriString"/>, if the conversion succeeded, or
        ///     the default value if the conversion failed. The conversion fails if the
        ///     <paramref name="uriString"/> parameter is <see langword="null"/> or is not in a valid format.
        ///     This parameter is passed uninitialized; any value originally supplied in it will be overwritten.
        /// </param>
        /// <returns>
        ///     <see langword="true"/> if the <paramref name="uriString"/> parameter was converted
        ///     successfully; otherwise, <see langword="false"/>.
        /// </returns>
        public static bool TryParse(string uriString, out WebSocketUri uri)
        {
            // Every exception from Parse becomes false, including FormatException for a host name
            // and OverflowException for a missing port.
            try
            {
                uri = Parse(uriString);

                return true;
            }
            catch
            {
                // The default value has a null Address and is not usable as a URI, so callers must
                // check the return value first.
                uri = default;

                return false;
            }
        }

        /// <inheritdoc cref="object.ToString"/>
        public override string ToString()
        {
            string webSocketIdentifier;
            // Protocol can hold a value outside the enum, for example from a cast, so unknown
            // values throw instead of producing an invented scheme.
            switch (Protocol)
            {
                case WebSocketProtocol.WebSocket:
                    webSocketIdentifier = IdentifierWebSocketProtocol;
                    break;

                case WebSocketProtocol.WebSocketSecure:
                    webSocketIdentifier = IdentifierWebSocketSecureProtocol;
                    break;

                default:
                    throw new InvalidOperationException("Unknown WebSocket protocol.");
            }

            var address = Address.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + Address + "]" : Address.ToString();

            return webSocketIdentifier + UriSeparatorProtocolIp + address + UriSeparatorIpPort + Port;
        }

        public bool Equals(WebSocketUri other)
        {
            // Address is compared with the static object.Equals, so a default instance with a null
            // Address compares without throwing, and two defaults are equal. Non-null addresses
            // are compared through IPAddress.Equals.
            return Protocol == other.Protocol &&
                   Equals(Address, other.Address) &&
                   Port == other.Port;
        }
    }
}
