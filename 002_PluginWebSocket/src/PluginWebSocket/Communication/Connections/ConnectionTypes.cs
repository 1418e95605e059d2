/*
 * Flags for connection kinds; Text | Binary gives 0b11, None is zero.
 */
using System;

namespace PluginWebSocket.Communication.Connections
{
	[Flags]
	public enum ConnectionTypes
	{
		None = 0b0000_0000,
		Text = 0b0000_0001,
		Binary = 0b0000_0010
	}
}
