/*
 * Serves at most one WebSocket client at a time. An AutoResetEvent acts as a gate that
 * AcceptRequest takes. The gate is released when the request is rejected, when WebSocketAccepted
 * finishes (succeeding or failing), or when AcceptRequestFailed runs, so only one request is
 * between acceptance and client creation at once. A request is accepted only when no client exists
 * or, with IsReusable set, the current one is no longer open; the old client is then disposed and
 * replaced.
 */
using System;
using System.Threading;
using PluginWebSocket.Communication;
using Internals.Disposal;
using Internals.Synchronization.Properties;
using PluginWebSocket.Servers.Base.Communication;
using PluginWebSocket.Servers.Common;

namespace PluginWebSocket.Servers.Base
{
	public abstract class SingleWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket, TWebSocketClient> : NWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocket, TWebSocketClient>, ISingleWebSocketServer<TConfiguration, TRequest, TConnection, TWebSocketClient>
	where TConfiguration :  Communication.IConfiguration
	where TRequest       :  Communication.IRequest<TConnection, TWebSocket>
	where TConnection    :  Communication.IConnection<TWebSocket>
	{
		/// <summary>
		/// Created signaled so the first request passes the gate straight away.
		/// </summary>
		private readonly AutoResetEvent _webSocketAcceptEvent = new AutoResetEvent(true);
		private readonly ReaderWriterLockSlim _clientLock = new ReaderWriterLockSlim();
		private TWebSocketClient _client;
		private readonly AdvancedThreadSafeProperty<bool> _isDisposed = new AdvancedThreadSafeProperty<bool>(false);

		#region Properties
		
		public bool IsReusable { get; set; }
		public TWebSocketClient Client
		{
			get
			{
				// IsWriteLockHeld reports only the calling thread; this stops a ClientConnected
				// handler, running under the write lock in WebSocketAccepted, from asking for the
				// read lock.
				if (this._clientLock.IsWriteLockHeld)
				{
					throw new InvalidOperationException("Cannot get the connected WebSocket client while a WebSocket client is connecting.");
				}
				
				this._clientLock.EnterReadLock();
				try
				{
					return this._client;
				}
				finally
				{
					this._clientLock.ExitReadLock();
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
		
		protected SingleWebSocketServer(IListener<TConfiguration, TRequest, TConnection, TWebSocket> listener) : base(listener)
		{ }
		
		#endregion

		#region Request processing
		
		protected sealed override RequestActions AcceptRequest(TRequest request)
		{
			this._webSocketAcceptEvent.WaitOne();
			
			TWebSocketClient client = this.Client;
			// && binds tighter than ||, so with IsReusable false and any client present, for
			// example, the request is only continued and never accepted.
			if (client == null || this.IsReusable && !this.IsClientOpen(client))
			{
				return RequestActions.Accept | RequestActions.Continue;
			}
			else
			{
				// Nothing else releases the gate for a rejected request, so it is set here.
				this._webSocketAcceptEvent.Set();
				return RequestActions.Continue;
			}
		}
		
		protected abstract bool IsClientOpen(TWebSocketClient client);
		
		#endregion

		#region WebSocket processing
		
		protected sealed override void WebSocketAccepted(TWebSocket webSocket)
		{
			try
			{
				this._clientLock.EnterWriteLock();
				try
				{
					if (this.IsDisposed)
					{
						DisposeHelper.ThrowObjectDisposedException(this.GetType());
					}
					
					if (this._client != null)
					{
						(this._client as IDisposable)?.Dispose();
					}
					this._client = this.ConnectClient(webSocket);
				}
				finally
				{
					this._clientLock.ExitWriteLock();
				}
			}
			catch
			{
				(webSocket as IDisposable)?.Dispose();
				throw;
			}
			finally
			{
				// Runs on success and failure alike, so the next AcceptRequest waiting on the gate
				// is let through.
				this._webSocketAcceptEvent.Set();
			}
		}
		protected sealed override void AcceptRequestFailed(TRequest request)
		{
			this._webSocketAcceptEvent.Set();
		}
		
		#endregion
		
		#region IDisposable

		protected override void Dispose(bool disposing)
		{
			ReaderWriterLockSlim valueLock = this._isDisposed.ValueLock;
			valueLock.EnterUpgradeableReadLock();
			try
			{
				if (!this._isDisposed.UnsafeValue)
				{
					if (disposing)
					{
						if (this._clientLock.IsWriteLockHeld)
						{
							throw new InvalidOperationException("Cannot dispose the WebSocket server while a WebSocket client is connecting.");
						}
						
						// The write lock is taken only when there is a client to dispose; the
						// upgradeable lock alone still keeps WebSocketAccepted from entering its
						// write lock while the flag is set.
						this._clientLock.EnterUpgradeableReadLock();
						try
						{
							if (this._client != null)
							{
								this._clientLock.EnterWriteLock();
								try
								{
									(this._client as IDisposable)?.Dispose();
								}
								finally
								{
									this._clientLock.ExitWriteLock();
								}
							}
						
							this.IsDisposed = true;
						}
						finally
						{
							this._clientLock.ExitUpgradeableReadLock();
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
