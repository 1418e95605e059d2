/*
 * Event data that carries an error's exception, stored as given, null included.
 */
namespace Internals.Events
{
    using System;

    public class ErrorEventArgs : EventArgs
    {
        public Exception Exception { get; }

        public ErrorEventArgs(Exception exception)
        {
            Exception = exception;
        }
    }
}
