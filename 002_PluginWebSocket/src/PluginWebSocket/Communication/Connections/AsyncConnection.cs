/*
 * Wraps incoming text and binary events in caller-supplied callbacks. Each overridden receive
 * handler hands the event, along with a forwarding action, to its callback; the callback may call
 * that action to pass the event on to the base connection's handling. Which callbacks are non-null
 * decides the connection types given to the base. Any exception from a callback goes to
 * HandleException, which decides whether to rethrow.
 */
using System;
using System.Diagnostics;
using PluginWebSocket.Clients;
using PluginWebSocket.Events;

namespace PluginWebSocket.Communication.Connections
{
    public abstract class AsyncConnection<TResponse, TIdentifier> : Connection<TResponse, TIdentifier> where TResponse : class, IIdentifiable<TIdentifier>
    {
        #region Callbacks

        /// <summary>
        /// The action passed in forwards its argument, expected to be the same event args, to the
        /// base connection's receive handling.
        /// </summary>
        public delegate void ReceivedCallback<TData>(Action<object?> action, IReceivedEventArgs<TData> e);

        #endregion



        #region Fields

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ReceivedCallback<string>? _messageReceivedCallback;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ReceivedCallback<byte[]>? _bytesReceivedCallback;

        #endregion



        protected AsyncConnection(IWebSocketClient client, ReceivedCallback<string>? messageReceivedCallback, ReceivedCallback<byte[]>? bytesReceivedCallback) :
            base(client, DetermineConnectionTypes(messageReceivedCallback, bytesReceivedCallback))
        {
            _messageReceivedCallback = messageReceivedCallback;
            _bytesReceivedCallback = bytesReceivedCallback;
        }



        /// <summary>
        /// The null and non-null pairs select the flags: only a message callback gives Text, both
        /// callbacks give Text | Binary, and neither gives None.
        /// </summary>
        private static ConnectionTypes DetermineConnectionTypes(ReceivedCallback<string>? messageReceivedCallback, ReceivedCallback<byte[]>? bytesReceivedCallback) => (messageReceivedCallback, bytesReceivedCallback) switch
        {
            (null, var bytesReceivedCb) when bytesReceivedCb != null => ConnectionTypes.Binary,
            (var messageReceivedCb, null) when messageReceivedCb != null => ConnectionTypes.Text,
            (not null, not null) => ConnectionTypes.Text | ConnectionTypes.Binary,
            _ => ConnectionTypes.None
        };

        private void MessageReceivedCallback(object? e)
        {
            // The cast requires the object handed to the action to be IReceivedEventArgs<string>;
            // any other type throws InvalidCastException.
            base.MessageReceived(this, (IReceivedEventArgs<string>)e!);
        }

        private void BytesReceivedCallback(object? e)
        {
            base.BytesReceived(this, (IReceivedEventArgs<byte[]>)e!);
        }

        internal sealed override void MessageReceived(object? sender, IReceivedEventArgs<string> e)
        {
            try
            {
                _messageReceivedCallback!.Invoke(MessageReceivedCallback, e);
            }
            catch (Exception exception)
            {
                // When HandleException returns false, the original exception is rethrown
                // unchanged, keeping its stack trace.
                if (!HandleException(exception))
                {
                    throw;
                }
            }
        }

        internal sealed override void BytesReceived(object? sender, IReceivedEventArgs<byte[]> e)
        {
            try
            {
                _bytesReceivedCallback!.Invoke(BytesReceivedCallback, e);
            }
            catch (Exception exception)
            {
                if (!HandleException(exception))
                {
                    throw;
                }
            }
        }
    }
}
