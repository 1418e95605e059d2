/*
 * Carries a received text message; the explicit Data member returns the same string and is hidden
 * from the debugger, so it isn't shown twice.
 */
using System;
using System.Diagnostics;

namespace PluginWebSocket.Events
{
    public class MessageReceivedEventArgs : EventArgs, IReceivedEventArgs<string>
    {
        public string Message { get; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        string IReceivedEventArgs<string>.Data => Message;



        public MessageReceivedEventArgs(string message)
        {
            Message = message;
        }
    }
}
