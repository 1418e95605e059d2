/*
 * Correlates WebSocket requests with their responses on top of an IWebSocketClient. The
 * constructor subscribes to the client's text and/or binary receive events. Each received payload
 * is turned into a TResponse by the derived class's GetResponse, matched by Id against the pending
 * requests, and otherwise passed to HandleResponse, with failures reported through the Error
 * event. SendAsync registers a PendingRequest before sending when a response is required, then
 * waits for it using the request's timeout and retry settings. A closed connection completes the
 * pending requests with null, and disposal cancels a shared token that ends the remaining waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using PluginWebSocket.Clients;
using PluginWebSocket.Communication.Exceptions;
using PluginWebSocket.Events;
using Internals.Collections.Generic;
using Internals.Synchronization.Tasks.Extensions;
using Microsoft.VisualStudio.Threading;

namespace PluginWebSocket.Communication.Connections
{
	/// <summary>
	/// Represents a <see cref="Connection{TResponse, TIdentifier}"/>.
	/// </summary>
	public abstract class Connection<TResponse, TIdentifier> : IDisposable
		where TResponse : class, IIdentifiable<TIdentifier>
	{
		#region Types
		#region Interfaces
		/// <summary>
		/// Contract for one outstanding request, keyed by its Id, that is completed once with the
		/// matching response and can be awaited with a timeout.
		/// </summary>
		private interface IPendingRequest : IArticle<TIdentifier>
		{
			#region Methods
			void SetCompleted(TResponse response);
			Task<TResponse?> WaitForCompletionAsync(int millisecondsTimeout, CancellationToken cancellationToken);
			Task<TResponse?> WaitForCompletionAsync(TimeSpan timeout, CancellationToken cancellationToken);
			#endregion
		}

		/// <summary>
		/// Thread-safe store of outstanding requests. Complete and CompleteAll set each request's
		/// result and also remove it, so a request can be completed only once through the
		/// collection.
		/// </summary>
		private interface IPendingRequestCollection : IDisposable
		{
			#region Methods
			void Submit(IPendingRequest request);
			bool Cancel(TIdentifier id);
			bool Complete(TResponse response);
			void CompleteAll(TResponse response);
			#endregion
		}
		#endregion

		#region PendingRequest
		/// <summary>
		/// Wraps a TaskCompletionSource for one request. The token given at construction is the
		/// connection's token, so disposing the connection ends every wait on this request.
		/// </summary>
		private sealed class PendingRequest : IPendingRequest
		{
			#region Fields
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly TIdentifier _id;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly TaskCompletionSource<TResponse> _completed = new TaskCompletionSource<TResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly CancellationToken _cancellationToken;
			#endregion

			#region Constructors
			public PendingRequest(TIdentifier id, CancellationToken cancellationToken)
			{
				if (id is null)
					throw new ArgumentNullException(nameof(id));

				_id = id;
				_cancellationToken = cancellationToken;
			}
			#endregion

			#region Properties
			/// <summary>
			/// Waits without a timeout and without a caller token, so it ends only with a result or
			/// when the connection's token is cancelled.
			/// </summary>
			public Task<TResponse?> Completed => WaitForCompletionAsync(Timeout.Infinite, CancellationToken.None);
			public TIdentifier Id => _id;
			#endregion

			#region Methods
			void IPendingRequest.SetCompleted(TResponse response) => _completed.SetResult(response);

			/// <summary>
			/// Races the completion task against a delay, and a timeout or a cancellation both
			/// yield null rather than an exception. When the token is cancelled, Task.Delay
			/// completes as cancelled and WhenAny returns it, so the reference check fails. A token
			/// that is already cancelled skips the race entirely. A request completed with null
			/// through CompleteAll also returns null here.
			/// </summary>
			private async Task<TResponse?> WaitForCompletionCoreAsync(int millisecondsTimeout, CancellationToken cancellationToken)
			{
				if (!cancellationToken.IsCancellationRequested)
				{
					Task<TResponse> task = _completed.Task;
					Task any = await Task.WhenAny(task, Task.Delay(millisecondsTimeout, cancellationToken)).GetAwaitable();

					if (ReferenceEquals(any, task))
						return task.Result;
				}

				return null;
			}

			public async Task<TResponse?> WaitForCompletionAsync(int millisecondsTimeout, CancellationToken cancellationToken)
			{
				// With no caller token only the connection token applies; otherwise both are
				// linked, and the linked source is disposed once the wait ends.
				if (cancellationToken == CancellationToken.None)
					return await WaitForCompletionCoreAsync(millisecondsTimeout, _cancellationToken).GetAwaitable();

				using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_cancellationToken, cancellationToken);
				return await WaitForCompletionCoreAsync(millisecondsTimeout, cancellationTokenSource.Token).GetAwaitable();
			}

			public Task<TResponse?> WaitForCompletionAsync(TimeSpan timeout, CancellationToken cancellationToken) => WaitForCompletionAsync(timeout.GetMilliseconds(), cancellationToken);
			#endregion
		}
		#endregion

		#region Collections
		#region PendingRequestCollection
		/// <summary>
		/// The reader/writer lock guards every change to the underlying ArticleCollection. A
		/// separate lock makes disposal run at most once.
		/// </summary>
		private sealed class PendingRequestCollection : ArticleCollection<TIdentifier, IPendingRequest>, IPendingRequestCollection
		{
			#region Fields
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private bool _isDisposed;
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly ReaderWriterLockSlim _pendingRequestsLock = new ReaderWriterLockSlim();
			[DebuggerBrowsable(DebuggerBrowsableState.Never)]
			private readonly object _isDisposedLock = new object();
			#endregion

			#region Constructors
			private PendingRequestCollection(IEqualityComparer<TIdentifier> comparer, int dictionaryCreationThreshold) : base(comparer, dictionaryCreationThreshold) { }

			private PendingRequestCollection(IEqualityComparer<TIdentifier> comparer) : base(comparer) { }

			private PendingRequestCollection() { }
			#endregion

			#region Methods
			public static IPendingRequestCollection Create(IEqualityComparer<TIdentifier> comparer, int dictionaryCreationThreshold) => new PendingRequestCollection(comparer, dictionaryCreationThreshold);
			public static IPendingRequestCollection Create(IEqualityComparer<TIdentifier> comparer) => new PendingRequestCollection(comparer);
			public static IPendingRequestCollection Create() => new PendingRequestCollection();

			public void Submit(IPendingRequest request)
			{
				if (request is null)
					throw new ArgumentNullException(nameof(request));

				_pendingRequestsLock.EnterWriteLock();

				try
				{
					Add(request);
				}
				finally
				{
					_pendingRequestsLock.ExitWriteLock();
				}
			}

			public bool Cancel(TIdentifier id)
			{
				_pendingRequestsLock.EnterWriteLock();

				try
				{
					return Remove(id);
				}
				finally
				{
					_pendingRequestsLock.ExitWriteLock();
				}
			}

			/// <summary>
			/// Returns true only when a pending request with response.Id was found, completed and
			/// removed. When no request matches, or when Dictionary is null, it returns false and
			/// the caller treats the response as unsolicited. A second response with the same Id
			/// therefore also returns false.
			/// </summary>
			public bool Complete(TResponse response)
			{
				if (response is null)
					throw new ArgumentNullException(nameof(response));

				// The upgradeable read lock lets the lookup run alongside readers and is upgraded
				// to a write lock only when a match must be removed.
				_pendingRequestsLock.EnterUpgradeableReadLock();

				try
				{
					if (Dictionary is { } dictionary)
					{
						if (dictionary.TryGetValue(response.Id, out IPendingRequest? request))
						{
							_pendingRequestsLock.EnterWriteLock();

							try
							{
								// The result is set before removal, so a waiter woken by it cannot
								// find its own entry still present when it then calls Cancel.
								request.SetCompleted(response);
								return Remove(request);
							}
							finally
							{
								_pendingRequestsLock.ExitWriteLock();
							}
						}
					}

					return false;
				}
				finally
				{
					_pendingRequestsLock.ExitUpgradeableReadLock();
				}
			}

			/// <summary>
			/// Sets the same response, which may be null, on every request and then empties the
			/// collection. Waiters that receive null treat it like a timeout.
			/// </summary>
			public void CompleteAll(TResponse response)
			{
				_pendingRequestsLock.EnterWriteLock();

				try
				{
					foreach (IPendingRequest request in this)
						request.SetCompleted(response);

					Clear();
				}
				finally
				{
					_pendingRequestsLock.ExitWriteLock();
				}
			}

			/// <summary>
			/// Entries are disposed when they implement IDisposable and then cleared without being
			/// completed. Waiters on cleared requests therefore end only through their token.
			/// </summary>
			private void Dispose(bool disposing)
			{
				lock (_isDisposedLock)
				{
					if (!_isDisposed)
					{
						_pendingRequestsLock.EnterWriteLock();

						try
						{
							foreach (IPendingRequest request in this)
							{
								if (request is IDisposable disposable)
									disposable.Dispose();
							}

							Clear();
						}
						finally
						{
							_pendingRequestsLock.ExitWriteLock();
						}

						_isDisposed = true;
					}
				}
			}

			public void Dispose() => Dispose(true);
			#endregion
		}
		#endregion
		#endregion

		#endregion

		#region Fields
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly JoinableTaskContext _context = new JoinableTaskContext();
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IWebSocketClient _client;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly ConnectionTypes _types;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly IPendingRequestCollection _pendingRequests = PendingRequestCollection.Create();
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly CancellationTokenSource _cancellationTokenSource;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly CancellationToken _cancellationToken;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly JoinableTaskFactory _factory;
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private readonly object _isDisposedLock = new object();
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private bool _isDisposed;
		#endregion

		#region Constructors
		/// <summary>
		/// Throws if client is null or types is None. The receive handlers are attached only for
		/// the message kinds named in types, and ConnectionClosed is always attached.
		/// </summary>
		protected Connection(IWebSocketClient client, ConnectionTypes types)
		{
			_client = client ?? throw new ArgumentNullException(nameof(client));

			if (types == ConnectionTypes.None)
				throw new ArgumentException($"A connection must listen for messages of any type.", nameof(types));

			_types = types;

			if (_types.HasFlag(ConnectionTypes.Text))
				_client.MessageReceived += MessageReceived;

			if (_types.HasFlag(ConnectionTypes.Binary))
				_client.BytesReceived += BytesReceived;

			_client.ConnectionClosed += ConnectionClosedCore;

			_cancellationTokenSource = new CancellationTokenSource();
			_cancellationToken = _cancellationTokenSource.Token;
			_factory = new JoinableTaskFactory(_context);
		}
		#endregion

		#region Events
		public event EventHandler<ConnectionClosedEventArgs>? ConnectionClosed;
		public event EventHandler<ErrorEventArgs>? Error;
		#endregion

		#region Properties
		public IWebSocketClient Client => _client;
		public ConnectionTypes Types => _types;
		/// <summary>
		/// Blocks the caller until the client's state has been read, running ConnectedAsync
		/// synchronously through the JoinableTaskFactory.
		/// </summary>
		public bool Connected => _factory.Run<bool>(() => ConnectedAsync());
		#endregion

		#region Methods
		#region ReceiveEvents
		internal virtual void MessageReceived(object? sender, IReceivedEventArgs<string> e) => Received<IReceivedEventArgs<string>, string>(GetResponse, e);
		internal virtual void BytesReceived(object? sender, IReceivedEventArgs<byte[]> e) => Received<IReceivedEventArgs<byte[]>, byte[]>(GetResponse, e);

		/// <summary>
		/// Pending requests are completed with null even when a ConnectionClosed handler throws.
		/// Their senders then see null, which leads to a retry, whose connection check fails, or to
		/// a TimeoutException.
		/// </summary>
		private void ConnectionClosedCore(object? sender, ConnectionClosedEventArgs e)
		{
			try
			{
				ConnectionClosed?.Invoke(sender, e);
			}
			finally
			{
				Clear(null);
			}
		}

		/// <summary>
		/// Each enabled message kind needs an override. Otherwise every received message throws
		/// here, and Received reports it through HandleException.
		/// </summary>
		protected virtual TResponse GetResponse(string message) => throw new ConnectionException("The method to get the response for the specified message is not overridden by the derived class but the conection is listening for text messages.", _client.Uri);
		protected virtual TResponse GetResponse(byte[] bytes) => throw new ConnectionException("The method to get the response for the specified bytes is not overridden by the derived class but the conection is listening for binary messages.", _client.Uri);

		/// <summary>
		/// Called for any response that has no pending request, including a null response. The
		/// default throws, so unsolicited messages surface as errors unless a derived class
		/// overrides it.
		/// </summary>
		protected virtual void HandleResponse(TResponse response) => throw new CommunicationException<TIdentifier>("Unhandled response.", _client.Uri, response);
		#endregion

		#region Helpers
		private async Task ThrowIfNotConnectedAsync(CancellationToken cancellationToken)
		{
			if (!await ConnectedAsync(cancellationToken).GetAwaitable())
				throw new InvalidOperationException($"The WebSocket server or client is not connected.");
		}
		#endregion

		#region Events
		public void Start(int receiveBufferSize, CancellationToken cancellationToken) => _client.ReceiveData(receiveBufferSize, cancellationToken);
		public void Start(int receiveBufferSize) => _client.ReceiveData(receiveBufferSize);
		public void Start(CancellationToken cancellationToken) => _client.ReceiveData(cancellationToken);
		public void Start() => _client.ReceiveData();

		public void Stop() => _client.CancelReceiveData();
		#endregion

		#region Requests
		#region Receive
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private const uint MaxHandleExceptionRecursionCount = 10;

		protected bool HandleException(Exception exception) => HandleException(exception, 0);
		/// <summary>
		/// Returns true only when the first raise of Error completes without throwing. If a handler
		/// throws, that exception is raised through Error again one level deeper. When the deeper
		/// raise succeeds, false is returned and the caller rethrows the original exception. Counts
		/// 0 to 10 raise the event, so 11 raises in a row that all throw end with the 11th handler
		/// exception propagating out.
		/// </summary>
		private bool HandleException(Exception exception, uint count)
		{
			if (count > MaxHandleExceptionRecursionCount)
				return false;

			try
			{
				Error?.Invoke(this, new ErrorEventArgs(exception));
			}
			catch (Exception innerException)
			{
				if (!HandleException(innerException, count + 1))
					throw;

				return false;
			}

			return true;
		}

		/// <summary>
		/// Runs on the client's receive callback. A response that completes a pending request goes
		/// no further, and anything else goes to HandleResponse. Exceptions, including argument
		/// checks, are rethrown only when HandleException returns false.
		/// </summary>
		private void Received<TEventArgs, TData>(Func<TData, TResponse> receiver, TEventArgs e)
			where TEventArgs : IReceivedEventArgs<TData>
		{
			try
			{
				if (receiver is null)
					throw new ArgumentNullException(nameof(receiver));

				if (e is null)
					throw new ArgumentNullException(nameof(e));

				TResponse response = receiver(e.Data);

				if (response is null || !_pendingRequests.Complete(response))
					HandleResponse(response);
			}
			catch (Exception exception)
			{
				if (!HandleException(exception))
					throw;
			}
		}
		#endregion

		#region Disconnect
		public Task AbortAsync(CancellationToken cancellationToken) => _client.AbortAsync(cancellationToken);
		public Task AbortAsync() => AbortAsync(CancellationToken.None);

		/// <summary>
		/// Closes only when the client reports Open; in any other state this does nothing.
		/// </summary>
		public async Task DisconnectAsync(WebSocketCloseStatus closeStatus, string? closeStatusDescription, CancellationToken cancellationToken)
		{
			if (await ConnectedAsync(cancellationToken).GetAwaitable())
				await _client.CloseAsync(closeStatus, closeStatusDescription, cancellationToken).GetAwaitable();
		}

		public Task DisconnectAsync(WebSocketCloseStatus closeStatus, string? closeStatusDescription) => DisconnectAsync(closeStatus, closeStatusDescription, CancellationToken.None);

		public Task DisconnectAsync(CancellationToken cancellationToken) => DisconnectAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken);
		public Task DisconnectAsync() => DisconnectAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
		#endregion

		#region Send
		/// <summary>
		/// Registers the pending request before sending, so a response that arrives at once still
		/// finds its entry. If the common token is cancelled after the send, the entry is removed
		/// and null is returned. A null wait result, from a timeout, a cancellation or a null
		/// completion, leads to another wait while request.Retry is true, with the connection
		/// checked each time. Otherwise a TimeoutException is thrown.
		/// </summary>
		private async Task<TResponse?> SendAsync<TData>(Func<TData, CancellationToken, CancellationToken, Task> sender, IRequest<TIdentifier, TData> request, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken, CancellationToken commonCancellationToken)
		{
			await ThrowIfNotConnectedAsync(commonCancellationToken).GetAwaitable();

			if (request.ResponseRequired)
			{
				TIdentifier id = request.Id;
				PendingRequest pendingRequest = new PendingRequest(id, _cancellationToken);
				_pendingRequests.Submit(pendingRequest);

				try
				{
					await sender(request.Data, lockCancellationToken, sendCancellationToken).GetAwaitable();

					if (commonCancellationToken.IsCancellationRequested)
					{
						_pendingRequests.Cancel(id);
						return null;
					}

					TimeSpan timeout = request.Timeout;
					TResponse? response;

					if ((response = await pendingRequest.WaitForCompletionAsync(timeout, commonCancellationToken).GetAwaitable()) is null)
					{
						while (request.Retry)
						{
							await ThrowIfNotConnectedAsync(commonCancellationToken).GetAwaitable();

							if ((response = await pendingRequest.WaitForCompletionAsync(timeout, commonCancellationToken).GetAwaitable()) is TResponse)
								return response;
						}
					}
					else
						return response;

					throw new TimeoutException("The request has not completed within the specified interval.");
				}
				catch
				{
					// Removes the entry on every failure, including the TimeoutException above, so
					// no stale request stays registered.
					_pendingRequests.Cancel(id);
					throw;
				}
			}
			else
				await sender(request.Data, lockCancellationToken, sendCancellationToken).GetAwaitable();

			return null;
		}

		private async Task<TResponse?> SendLinkedAsync<TData>(Func<TData, CancellationToken, CancellationToken, Task> sender, IRequest<TIdentifier, TData> request, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken)
		{
			using CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(lockCancellationToken, sendCancellationToken);
			return await SendAsync(sender, request, lockCancellationToken, sendCancellationToken, cancellationTokenSource.Token).GetAwaitable();
		}

		/// <summary>
		/// Chooses the token that governs the connection check and the response wait. If one token
		/// is None, the other is used. Equal tokens are used as is. Two distinct tokens are linked,
		/// so cancelling either one stops the wait.
		/// </summary>
		private Task<TResponse?> SendAsync<TData>(Func<TData, CancellationToken, CancellationToken, Task> sender, IRequest<TIdentifier, TData> request, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken)
		{
			if (sender is null)
				throw new ArgumentNullException(nameof(sender));

			if (request is null)
				throw new ArgumentNullException(nameof(request));

			if (!request.IsSendable)
				throw new ArgumentException($"Cannot send the specified request.", nameof(request));

			if (lockCancellationToken == CancellationToken.None)
				return SendAsync(sender, request, lockCancellationToken, sendCancellationToken, sendCancellationToken);

			if (sendCancellationToken == CancellationToken.None)
				return SendAsync(sender, request, lockCancellationToken, sendCancellationToken, lockCancellationToken);

			if (lockCancellationToken == sendCancellationToken)
				return SendAsync(sender, request, lockCancellationToken, lockCancellationToken, lockCancellationToken);

			return SendLinkedAsync(sender, request, lockCancellationToken, sendCancellationToken);
		}

		public virtual Task<TResponse?> SendAsync(IRequest<TIdentifier, byte[]> request, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken) => SendAsync(_client.SendDataAsync, request, lockCancellationToken, sendCancellationToken);
		public virtual Task<TResponse?> SendAsync(IRequest<TIdentifier, byte[]> request, CancellationToken cancellationToken) => SendAsync(request, cancellationToken, CancellationToken.None);
		public virtual Task<TResponse?> SendAsync(IRequest<TIdentifier, byte[]> request) => SendAsync(request, CancellationToken.None);

		public virtual Task<TResponse?> SendAsync(IRequest<TIdentifier, string> request, CancellationToken lockCancellationToken, CancellationToken sendCancellationToken) => SendAsync(_client.SendDataAsync, request, lockCancellationToken, sendCancellationToken);
		public virtual Task<TResponse?> SendAsync(IRequest<TIdentifier, string> request, CancellationToken cancellationToken) => SendAsync(request, cancellationToken, CancellationToken.None);
		public Task<TResponse?> SendAsync(IRequest<TIdentifier, string> request) => SendAsync(request, CancellationToken.None);
		#endregion
		#endregion

		#region Connection
		public async Task<bool> ConnectedAsync(CancellationToken cancellationToken)
		{ 
			WebSocketState state = await _client.StateAsync(cancellationToken).GetAwaitable();
			return state == WebSocketState.Open;
		}

		public Task<bool> ConnectedAsync() => ConnectedAsync(CancellationToken.None);

		/// <summary>
		/// The null-forgiving operator lets null be passed on as a completion value, and every
		/// waiter then receives null.
		/// </summary>
		public void Clear(TResponse? response) => _pendingRequests.CompleteAll(response!);
		#endregion

		#region IDisposable
		/// <summary>
		/// Reports the client's state, not this object's own disposal flag.
		/// </summary>
		public bool IsDisposed => _client.IsDisposed;

		/// <summary>
		/// Runs once under a lock. Cancelling the shared source after the requests are cleared ends
		/// any wait still running in SendAsync or PendingRequest.Completed, which then returns
		/// null.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			lock (_isDisposedLock)
			{
				if (!_isDisposed)
				{
					_client.Dispose();
					_pendingRequests.Dispose();
					_cancellationTokenSource.Cancel();
					_cancellationTokenSource.Dispose();
					_context.Dispose();
					_isDisposed = true;
				}
			}
		}

		public void Dispose() => Dispose(true);
		#endregion

		#region Object
		/// <summary>
		/// Reads Connected, so this blocks on the client state query.
		/// </summary>
		public override string ToString() => Connected? (_client.Uri?.ToString() ?? "Connected") : "Not connected";
		#endregion
		#endregion
	}
}
