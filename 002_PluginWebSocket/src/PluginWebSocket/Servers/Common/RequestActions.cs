/*
 * Flags for request handling; Reject is zero, Accept | Continue gives 0b11.
 */
using System;

namespace PluginWebSocket.Servers.Common
{
	[Flags]
	public enum RequestActions
	{
		Reject   = 0b_00,
		Accept   = 0b_01,
		Continue = 0b_10
	}
}
