/*
 * Hands handlers the task that did the receiving, so its status shows how receiving ended.
 */
using System;
using System.Threading.Tasks;

namespace PluginWebSocket.Events
{
    public class ReceiveDataCompletedEventArgs : EventArgs
    {
        public Task ReceiveDataTask { get; }



        public ReceiveDataCompletedEventArgs(Task receiveDataTask)
        {
            ReceiveDataTask = receiveDataTask;
        }
    }
}
