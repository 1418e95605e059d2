using System;
using Internals.Limits;

namespace PluginWebSocket.Servers.Common
{
	/// <summary>
	/// Bounds of the IANA dynamic/private port range, 49152 to 65535, as constants and as a Range.
	/// </summary>
	internal static class IANA
	{
		/// <summary>
		/// Specifies the minimum port value.
		/// </summary>
		public const ushort MinPort = 49152;
		/// <summary>
		/// Specifies the maximum port value.
		/// </summary>
		public const ushort MaxPort = 65535;
		
		/// <summary>
		/// Specifies the TCP/UDP port range.
		/// </summary>
		public static readonly Range<ushort> PortRange = new Range<ushort>(MinPort, MaxPort);
	}
}
