/*
 * Exception for the application that logs its message under the "jalvabex" tag as soon as it is
 * constructed; errorNumber is accepted but not kept.
 */
using System;
using Mivavia.Logging;


namespace Mivavia.Jalvabex
{
    public class AppException : Exception
    {
        private Manager Log = Manager.Instance;
        public AppException(int errorNumber, string message) : base(message)
        {
            Log.Error("jalvabex", message);
        }
        public AppException(int errorNumber, string message, System.Exception inner) : base(message, inner)
        {
            Log.Debug3("jalvabex", inner.Message);
            Log.Error("jalvabex", message);
        }
    }
}
