/*
 * Lets handlers supply a TextWriter for a WebSocket; Writer stays null until a handler assigns it.
 */
using System;
using System.IO;

namespace PluginWebSocket.Events
{
    public class CreateWriterEventArgs<TWebSocket> : EventArgs
    {
        public TWebSocket WebSocket { get; }

        public TextWriter Writer { get; set; }



        public CreateWriterEventArgs(TWebSocket webSocket)
        {
            WebSocket = webSocket;
        }
    }
}
