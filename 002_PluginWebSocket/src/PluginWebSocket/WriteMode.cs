/*
 * Members take implicit values counting up from zero at Constructor, so reordering them changes
 * their numbers.
 */
namespace PluginWebSocket
{
	internal enum WriteMode
	{
		Constructor,

		CloseMode,

		MessageReceived,
		BytesReceived,
		CloseReceived,
		ConnectionClosed,
		ConnectionChanged,
		ReceiveDataCompleted,
		Error,

		Destructor,

		Disposed,

		Abort,

		Close,

		SendBytes,
		SendMessage,

		ReceiveData,
		CancelReceiveData,

		Dispose
	}
}
