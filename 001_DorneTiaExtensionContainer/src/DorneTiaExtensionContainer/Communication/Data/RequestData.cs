namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes a request.
    /// </summary>
    internal struct RequestData
    {
        /// <summary>
        /// The request ID.
        /// </summary>
        public uint id;

        /// <summary>
        /// The request context.
        /// </summary>
        public ContextData? context;

        /// <summary>
        /// The command.
        /// </summary>
        public CommandData command;
    }
}
