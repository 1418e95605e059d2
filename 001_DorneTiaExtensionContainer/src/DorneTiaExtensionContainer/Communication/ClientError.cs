using System;
using System.Collections.Generic;
using System.Diagnostics;
using DorneTiaExtensionContainer.Communication.Data;
using Internals.Collections.Generic.Extensions;

namespace DorneTiaExtensionContainer.Communication
{
    /// <summary>
    /// Describes an error that occurred.
    /// </summary>
    internal sealed class ClientError
    {
        #region Constants

        /// <summary>
        /// Describes that no error has occurred.
        /// </summary>
        public const int NoError = 0;

        #endregion

        #region Fields

        /// <summary>
        /// The error information.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private readonly ErrorData _errorData;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the data.
        /// </summary>
        public ErrorData ErrorData => _errorData;

        /// <summary>
        /// Gets the code.
        /// </summary>
        public int Code => _errorData.code;

        /// <summary>
        /// Gets a message describing the error.
        /// </summary>
        public string Message => _errorData.message;

        /// <summary>
        /// Gets sub-occurring errors.
        /// </summary>
        public IEnumerable<ClientError> Errors
        {
            get
            {
                IEnumerable<ErrorData> originalErrors = _errorData.errors;
                if (originalErrors is null)
                {
                    yield break;
                }

                foreach (ErrorData error in originalErrors)
                {
                    yield return new ClientError(error);
                }
            }
        }

        #endregion

        #region Operators

        /// <summary>
        /// Returns the instance of the class <see cref="ClientError"/> that is described by the exception <paramref name="exception"/>.
        /// </summary>
        /// <param name="exception">The provider of the error information.</param>
        /// <returns>The instance of the class <see cref="ClientError"/> that is described by the exception <paramref name="exception"/>.</returns>
        public static implicit operator ClientError(Exception exception)
        {
            if (exception is null)
            {
                return null;
            }

            IEnumerable<ClientError> innerErrors = null;
            if (exception is AggregateException aggregateException)
            {
                System.Collections.ObjectModel.ReadOnlyCollection<Exception> aggregatedErrors = aggregateException.InnerExceptions;
                if (aggregatedErrors != null)
                {
                    innerErrors = aggregatedErrors.Convert<Exception, ClientError>(input => input);
                }
            }
            else
            {
                Exception innerException = exception.InnerException;
                if (innerException != null)
                {
                    innerErrors = new ClientError[] { innerException };
                }
            }

            return new ClientError(exception.HResult, exception.ToString(), innerErrors);
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientError"/> class.
        /// </summary>
        /// <param name="data">The provider of the error parameters.</param>
        internal ClientError(ErrorData data)
        {
            _errorData = data;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientError"/> class.
        /// </summary>
        /// <param name="code">The code of the error.</param>
        /// <param name="message">The message describing the error.</param>
        /// <param name="errors">The errors that occurred in sub-methods.</param>
        public ClientError(int code, string message, IEnumerable<ClientError> errors)
        {
            _errorData = new ErrorData()
            {
                code = code,
                message = message,
                errors = errors?.Convert<ClientError, ErrorData>(input => input._errorData)
            };
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientError"/> class.
        /// </summary>
        /// <param name="code">The code of the error.</param>
        /// <param name="message">The message describing the error.</param>
        public ClientError(int code, string message) : this(code, message, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientError"/> class.
        /// </summary>
        /// <param name="code">The code of the error.</param>
        public ClientError(int code) : this(code, null)
        {
        }

        #endregion
    }
}
