using System.Diagnostics;
using DorneTiaExtensionContainer.Communication.Data;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes a session.
    /// </summary>
    internal sealed class ClientSession
    {
        #region Fields

        /// <summary>
        /// The session information.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly SessionData _sessionData;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data.
        /// </summary>
        public SessionData SessionData => _sessionData;

        /// <summary>
        /// Gets the ID.
        /// </summary>
        public string Id => _sessionData.id;

        /// <summary>
        /// Gets the user.
        /// </summary>
        public string User => _sessionData.user;

        /// <summary>
        /// Gets the locale.
        /// </summary>
        public string Locale => _sessionData.locale;

        /// <summary>
        /// Gets the endpoint information.
        /// </summary>
        public int EndpointInfo => _sessionData.endpointInfo;

        /// <summary>
        /// Gets the ID of the socket that transmitted the request.
        /// </summary>
        public uint SocketId => _sessionData.socketId;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSession"/> class.
        /// </summary>
        /// <param name="data">The provider of the session parameters.</param>
        internal ClientSession(SessionData data)
        {
            // The readonly struct copy makes this wrapper a fixed snapshot of the given data.
            _sessionData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientSession"/> class.
        /// </summary>
        /// <param name="id">The ID of the session.</param>
        /// <param name="user">The user.</param>
        /// <param name="locale">The locale.</param>
        /// <param name="endpointInfo">The endpoint information.</param>
        /// <param name="socketId">The ID of the socket that transmitted the request.</param>
        public ClientSession(string id, string user, string locale, int endpointInfo, uint socketId)
        {
            // No value is validated. Null strings, zero and negative endpoint information are
            // stored as given.
            _sessionData = new SessionData()
            {
                id = id,
                user = user,
                locale = locale,
                endpointInfo = endpointInfo,
                socketId = socketId
            };
        }

        #endregion
    }
}
