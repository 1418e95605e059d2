using System.Collections.Generic;

namespace DorneTiaExtensionContainer.Communication.Data
{
    /// <summary>
    /// Describes an error.
    /// </summary>
    internal struct ErrorData
    {
        /// <summary>
        /// The error code.
        /// </summary>
        public int code;

        /// <summary>
        /// The error message.
        /// </summary>
        public string message;

        /// <summary>
        /// Errors that occurred in sub-modules.
        /// </summary>
        public IEnumerable<ErrorData> errors;
    }
}
