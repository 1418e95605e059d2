namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes a session.
    /// </summary>
    internal struct SessionData
    {
        /// <summary>
        /// The client session ID.
        /// </summary>
        public string id;

        /// <summary>
        /// The client user.
        /// </summary>
        public string user;

        /// <summary>
        /// The client locale.
        /// </summary>
        public string locale;

        /// <summary>
        /// The client endpoint information.
        /// </summary>
        public int endpointInfo;

        /// <summary>
        /// The ID of the socket the client is using to communicate with the server.
        /// </summary>
        public uint socketId;
    }
}
