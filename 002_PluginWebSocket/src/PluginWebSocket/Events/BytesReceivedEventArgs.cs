/*
 * Carries received bytes; the explicit Data member returns the same array for code that handles
 * IReceivedEventArgs generically.
 */
using System;
using System.Diagnostics;

namespace PluginWebSocket.Events
{
    public class BytesReceivedEventArgs : EventArgs, IReceivedEventArgs<byte[]>
    {
        public byte[] Bytes { get; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        byte[] IReceivedEventArgs<byte[]>.Data => Bytes;



        public BytesReceivedEventArgs(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}
