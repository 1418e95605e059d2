/*
 * Adapts System.Net.HttpListener to the server's listener interface, mapping ws and wss to the
 * http and https schemes. Start binds the port given at construction or, when that is zero,
 * searches the configured range at random or in order, calling TryStart until a port is free. One
 * ReaderWriterLockSlim serializes starting, stopping, closing and request retrieval, while
 * IsListening and Port read under it.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Threading;
using PluginWebSocket.Communication;
using Internals.Limits;
using PluginWebSocket.Servers.Base.Communication;

namespace PluginWebSocket.Servers.Protocols.Http.Communication
{
	internal sealed class HttpListener : IListener<HttpConfiguration, HttpRequest, HttpConnection, System.Net.WebSockets.WebSocket>
	{
		/// <summary>
		/// TryStart treats a failure carrying either of these codes as a taken port and moves on;
		/// other failures are rethrown.
		/// </summary>
		private const int ErrorRegistrationExists = 2147467259, ErrorAlreadyExists = 183;
		
		private readonly ReaderWriterLockSlim _listenerLock = new ReaderWriterLockSlim();
		private readonly System.Net.HttpListener _listener;
		private readonly string _scheme;
		private ushort _port;
		
		public bool IsListening
		{
			get
			{
				this._listenerLock.EnterReadLock();
				try
				{
					return this._listener.IsListening;
				}
				finally
				{
					this._listenerLock.ExitReadLock();
				}
			}
		}
		
		public HttpConfiguration Configuration
		{
			get;
		}
		
		public ushort Port
		{
			get
			{
				this._listenerLock.EnterReadLock();
				try
				{
					// Reports 0 while not listening, so a port cached by an earlier start is not
					// shown after Stop.
					return (this._listener.IsListening ? this._port : default);
				}
				finally
				{
					this._listenerLock.ExitReadLock();
				}
			}
			set
			{
				this._port = value;
			}
		}

		public HttpListener(WebSocketProtocol protocol, IPAddress address, ushort port, Range<ushort> portRange, bool randomPort)
		{
			this._listener = new System.Net.HttpListener();
			this._port = port;
			switch (protocol)
			{
				case WebSocketProtocol.WebSocket:
					this._scheme = Uri.UriSchemeHttp;
					break;

				case WebSocketProtocol.WebSocketSecure:
					this._scheme = Uri.UriSchemeHttps;
					break;

				default:
					throw new ArgumentException("The specified WebSocket protocol is unknown.", nameof(protocol));
			}
			this.Configuration = new HttpConfiguration(this, protocol, address, portRange, randomPort);
		}
		
		#region Port

		private bool TryStart(ushort port, bool throwOnError = false)
		{
			this._listenerLock.EnterWriteLock();
			try
			{
				this._listener.Prefixes.Clear();
				this._listener.Prefixes.Add(this._scheme + Uri.SchemeDelimiter + this.Configuration.Address + ':' + port + '/');
				try
				{
					this._listener.Start();
					this.Port = port; // Cache port for performance (instead of getting it from HttpListener).
					return true;
				}
				catch (HttpListenerException ex)
				{
					// throwOnError is true only for a fixed port, where a busy port must surface
					// as the exception; during a range search false is returned instead.
					if (!throwOnError && (ex.HResult == ErrorRegistrationExists || ex.NativeErrorCode == ErrorAlreadyExists))
					{
						return false;
					}
					else
					{
						throw;
					}
				}
			}
			finally
			{
				this._listenerLock.ExitWriteLock();
			}
		}

		public void Start()
		{
			// The upgradeable lock lets this thread take the write lock inside TryStart, which a
			// plain read lock would not allow.
			this._listenerLock.EnterUpgradeableReadLock();
			try
			{
				ushort port = this._port;
				if (port != 0)
				{
					this.TryStart(port, true);
				}
				else
				{
					Range<ushort> portRange = this.Configuration.PortRange;
					if (this.Configuration.RandomPort)
					{
						RangeModes rangeModes = portRange.RangeModes;
						// Exclusive bounds are pulled inward by one; an exclusive minimum of
						// 49152, for example, becomes 49153.
						ushort min    = rangeModes.HasFlag(RangeModes.ExclusiveMinimum) ? Convert.ToUInt16(portRange.Minimum + 1) : portRange.Minimum;
						ushort max    = rangeModes.HasFlag(RangeModes.ExclusiveMaximum) ? Convert.ToUInt16(portRange.Maximum - 1) : portRange.Maximum;
						int count     = max - min;
						// A range that narrows to a single value or less leaves count at zero or
						// below and is rejected.
						if (count <= 0)
						{
							throw new InvalidOperationException("The specified range does not contain any valid value.");
						}
						
						int lastPort = 0;
						List<int> triedPorts = new List<int>();
						do
						{
							if (lastPort != 0)
							{
								triedPorts.Add(lastPort);
						
								// Each failed port is recorded once; with min 50000 and max 50002
								// count is 2, so after the third distinct failure the list holds 3
								// and the search gives up.
								if (triedPorts.Count > count)
								{
									throw new InvalidOperationException("Cannot find a free port number inside the specified range.");
								}
							}

							do
							{
								lastPort = RandomGenerator.GetInt32(min, max);
							}
							while (triedPorts.Contains(lastPort));
						}
						while (!this.TryStart(Convert.ToUInt16(lastPort), false));
					}
					else
					{
						foreach (ushort p in portRange.GetEnumerable(i => Convert.ToUInt16(i + 1), false))
						{
							if (this.TryStart(p, false))
							{
								break;
							}
						}

						if (!this._listener.IsListening)
						{
							throw new InvalidOperationException("Cannot find a free port number inside the specified range.");
						}
					}
				}
			}
			finally
			{
				this._listenerLock.ExitUpgradeableReadLock();
			}
		}
		public void Stop()
		{
			this._listenerLock.EnterWriteLock();
			try
			{
				this._listener.Stop();
			}
			finally
			{
				this._listenerLock.ExitWriteLock();
			}
		}
		public void Close()
		{
			this._listenerLock.EnterWriteLock();
			try
			{
				this._listener.Close();
			}
			finally
			{
				this._listenerLock.ExitWriteLock();
			}
		}
		public void Abort()
		{
			this._listenerLock.EnterWriteLock();
			try
			{
				this._listener.Abort();
			}
			finally
			{
				this._listenerLock.ExitWriteLock();
			}
		}

		#endregion
		
		#region Requests
		
		public IAsyncResult BeginRetrieveRequest(AsyncCallback callback, object state)
		{
			// Request retrieval takes the write lock as well, so it cannot overlap starting,
			// stopping or closing the listener.
			this._listenerLock.EnterWriteLock();
			try
			{
				return this._listener.BeginGetContext(callback, state);
			}
			finally
			{
				this._listenerLock.ExitWriteLock();
			}
		}
		public HttpRequest EndRetrieveRequest(IAsyncResult asyncResult)
		{
			this._listenerLock.EnterWriteLock();
			try
			{
				return new HttpRequest(this._listener.EndGetContext(asyncResult));
			}
			finally
			{
				this._listenerLock.ExitWriteLock();
			}
		}
		
		#endregion
	}
}
