namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes a context.
    /// </summary>
    internal struct ContextData
    {
        /// <summary>
        /// The client session - used for permission handling.
        /// </summary>
        public SessionData session;

        /// <summary>
        /// The request type.
        /// </summary>
        public int requestType;

        /// <summary>
        /// The communication channel name/domain.
        /// </summary>
        public string domain;

        /// <summary>
        /// The hash of the symbol/task/etc.
        /// </summary>
        public uint hash;

        /// <summary>
        /// The subscription ID.
        /// </summary>
        public uint subscriptionId;
    }
}
