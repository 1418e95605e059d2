/*
 * Defines a three-level server contract: the non-generic base covers start, stop and disposal
 * state, the two-parameter level adds events for unhandled, accepting and accepted requests and
 * errors, and the top level adds a typed configuration.
 */
using System;
using PluginWebSocket.Clients;
using PluginWebSocket.Communication;
using PluginWebSocket.Events;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Servers.Base
{
    public interface IWebSocketServer<TConfiguration, TRequest, TConnection> : IWebSocketServer<TRequest, TConnection>, IConfigurable<TConfiguration>
    {
    }

    public interface IWebSocketServer<TRequest, TConnection> : IWebSocketServer
    {
        /// <summary>
        /// Events are declared nullable, so raising code must allow for no subscribers.
        /// </summary>
        event EventHandler<UnhandledRequestEventArgs<TRequest>>? UnhandledRequest;

        event EventHandler<AcceptingRequestEventArgs<TRequest>>? AcceptingRequest;

        event EventHandler<AcceptedConnectionEventArgs<TConnection>>? AcceptedConnection;

        event EventHandler<ErrorEventArgs>? Error;
    }

    public interface IWebSocketServer : IDisposable
    {
        bool IsDisposed { get; }

        bool AbortOnDispose { get; set; }

        bool IsStarted { get; }

        void Start();

        void Stop();
    }
}
