/*
 * Wraps an exception as EventArgs so error events, such as HardwareMessageHandler's FatalError,
 * pass it to subscribers.
 */
using System;

namespace GeneralEventArg
{
    public class GeneralEventArgs : EventArgs
    {
        // the exception behind the error
        public Exception Exception { get; private set; }

        public GeneralEventArgs(Exception exception)
        {
            // The private setter makes this the only place the exception is set.
            Exception = exception;
        }
    }
}
