/*
 * Keeps a list of the WebSocket clients this server has connected and accepts every incoming
 * request. Each accepted socket reaches WebSocketAccepted. Holding the write lock of _clientsLock,
 * it drops clients that are no longer Open, builds the new one through ConnectClient and adds it.
 * Clients returns a copy taken under the read lock. Dispose disposes the listed clients under the
 * write lock and sets the flag that makes later accepts throw.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.WebSockets;
using System.Threading;
using PluginWebSocket.Clients;
using PluginWebSocket.Communication;
using PluginWebSocket.Events;
using Internals.Disposal;
using Internals.Synchronization.Properties;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public abstract class MultiWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket, TWebSocketClient> : NWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket, TWebSocketClient>, IMultiWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocketClient>
	where TConfiguration :  Communication.IConfiguration
	where TRequest       :  Communication.IRequest<TConnection, TWebSocket>
	where TConnection    :  Communication.IConnection<TWebSocket>
	{
		private readonly ReaderWriterLockSlim _clientsLock = new ReaderWriterLockSlim();
		private readonly List<TWebSocketClient> _clients = new List<TWebSocketClient>();
		private readonly AdvancedThreadSafeProperty<bool> _isDisposed = new AdvancedThreadSafeProperty<bool>(false);

		#region Properties
		
		public ReadOnlyCollection<TWebSocketClient> Clients
		{
			get
			{
				// IsWriteLockHeld reports only the calling thread, so this catches code running
				// inside WebSocketAccepted, such as a ClientConnected handler, that would
				// otherwise ask for the read lock while its own thread holds the write lock.
				if (this._clientsLock.IsWriteLockHeld)
				{
					throw new InvalidOperationException("Cannot get the connected WebSocket clients while a WebSocket client is connecting.");
				}
				
				this._clientsLock.EnterReadLock();
				try
				{
					// A copy, so callers may enumerate it while clients connect or are dropped.
					return new List<TWebSocketClient>(this._clients).AsReadOnly();
				}
				finally
				{
					this._clientsLock.ExitReadLock();
				}
			}
		}
		private bool IsDisposed
		{
			get => this._isDisposed.SafeValue;
			set => this._isDisposed.SafeValue = value;
		}

		#endregion
		
		#region Miscellaneous
		
		protected MultiWebSocketServer(IListener<TConfiguration, TRequest, TConnection, TWebSocket> listener) : base(listener)
		{ }
		
		#endregion

		#region Request processing
		
		protected sealed override RequestActions AcceptRequest(TRequest request)
		{
			return RequestActions.Accept | RequestActions.Continue;
		}
		
		#endregion

		#region WebSocket processing
		
		protected sealed override void WebSocketAccepted(TWebSocket webSocket)
		{
			try
			{
				this._clientsLock.EnterWriteLock();
				try
				{
					if (this.IsDisposed)
					{
						DisposeHelper.ThrowObjectDisposedException(this.GetType());
					}
					
					// Let go of the clients that are no longer open, as the single server does with its client.
					foreach (TWebSocketClient client in this._clients.FindAll(client => client is IWebSocketClient webSocketClient && webSocketClient.State != WebSocketState.Open))
					{
						(client as IDisposable)?.Dispose();
						this._clients.Remove(client);
					}
					this._clients.Add(this.ConnectClient(webSocket));
				}
				finally
				{
					this._clientsLock.ExitWriteLock();
				}
			}
			catch
			{
				(webSocket as IDisposable)?.Dispose();
				// On any failure, whether a disposed server or a failing ConnectClient, no client
				// owns the socket yet, so it is disposed before the exception moves on.
				throw;
			}
		}
		
		#endregion
		
		#region IDisposable

		protected override void Dispose(bool disposing)
		{
			ReaderWriterLockSlim valueLock = this._isDisposed.ValueLock;
			// Only one thread can hold an upgradeable lock at a time, so concurrent Dispose calls
			// cannot both see the flag as false.
			valueLock.EnterUpgradeableReadLock();
			try
			{
				if (!this._isDisposed.UnsafeValue)
				{
					if (disposing)
					{
						if (this._clientsLock.IsWriteLockHeld)
						{
							throw new InvalidOperationException("Cannot dispose the WebSocket server while a WebSocket client is connecting.");
						}
						
						this._clientsLock.EnterWriteLock();
						try
						{
							foreach (TWebSocketClient client in this._clients)
							{
								(client as IDisposable)?.Dispose();
							}
							
							this.IsDisposed = true;
						}
						finally
						{
							this._clientsLock.ExitWriteLock();
						}
					}
					else
					{
						this.IsDisposed = true;
					}
					
					base.Dispose(disposing);
				}
			}
			finally
			{
				valueLock.ExitUpgradeableReadLock();
			}
		}
		
		#endregion
	}
}
