using System;
using System.Diagnostics;
using System.Net;

namespace PluginWebSocket
{
    /// <undoc/>
    public static class WebSocketConstants
    {
        /// <summary>
        /// 16 * 1024 gives DefaultReceiveBufferSize its 16384 bytes.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private const ushort BytesPerKilobyte = 1024;


        /// <summary>
        ///     Time is 10 seconds.
        /// </summary>
        public static TimeSpan DefaultKeepAliveTime => new TimeSpan(0, 0, 10);

        /// <summary>
        ///     Buffer size is 16384 bytes (16 KB).
        /// </summary>
        public const int DefaultReceiveBufferSize = 16 * BytesPerKilobyte;

        /// <summary>
        ///     Gets whether the platform supports <see cref="HttpListener"/> with relevant functionality.
        /// </summary>
        public static bool IsHttpSupported => HttpListener.IsSupported;


        /// <summary>
        /// This value is a prefix of FrameworkDescriptionNetFramework, so any check must test the
        /// longer constant first.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal const string FrameworkDescriptionNet = ".NET";

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        internal const string FrameworkDescriptionNetFramework = ".NET Framework";
    }
}
