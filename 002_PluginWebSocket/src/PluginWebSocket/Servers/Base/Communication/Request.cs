/*
 * Turns an asynchronous WebSocket accept into a blocking call. Subclasses start the accept and
 * convert its result. The explicit AcceptWebSocket waits up to a timeout, then returns the
 * connection, rethrows a fault, or returns null.
 */
using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Internals.Synchronization.Tasks.Extensions;

namespace PluginWebSocket.Servers.Base.Communication
{
    public abstract class Request<TAsyncConnection, TConnection, TWebSocket> : IRequest<TConnection, TWebSocket> where TConnection : class
    {
        public abstract bool IsWebSocketRequest { get; }

        TConnection? IRequest<TConnection, TWebSocket>.AcceptWebSocket(string? subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval, TimeSpan keepAliveTime, TimeSpan acceptTimeout, CancellationToken cancellationToken)
        {
            var task = AcceptWebSocketAsync(subProtocol, receiveBufferSize, keepAliveInterval);
            bool isCompleted;
            try
            {
                // The cancellation token only ends this wait; the accept itself is not given it.
                // When the wait is cancelled, whether the task had already finished decides the
                // outcome.
                isCompleted = task.WaitForCompletion(acceptTimeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                isCompleted = task.IsCompleted;
            }
            if (isCompleted)
            {
                if (task.IsFaulted)
                {
                    // Rethrows the task's AggregateException, not the inner exception.
                    throw task.Exception;
                }
                if (!task.IsCanceled)
                {
                    return ConvertContext(task.Result);
                }
            }
            else
            {
                // The accept goes on after the wait, and nobody takes the WebSocket it yields: dispose it once it is there.
                task.ContinueWith(acceptTask =>
                {
                    if (ConvertContext(acceptTask.Result) is IConnection<TWebSocket> { WebSocket: IDisposable webSocket })
                    {
                        webSocket.Dispose();
                    }
                }, TaskContinuationOptions.OnlyOnRanToCompletion);
            }
            // Null covers a timeout, a wait cancelled before completion, and a cancelled accept
            // task.
            return default(TConnection);
        }

        protected abstract Task<TAsyncConnection> AcceptWebSocketAsync(string? subProtocol, int receiveBufferSize, TimeSpan keepAliveInterval);

        protected abstract TConnection ConvertContext(TAsyncConnection asyncConnection);
    }
}
