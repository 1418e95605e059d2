namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes a response.
    /// </summary>
    internal struct ResponseData
    {
        /// <summary>
        /// The related request.
        /// </summary>
        public RequestData request;

        /// <summary>
        /// The method error.
        /// </summary>
        public ErrorData? error;
    }
}
