/*
 * Routes log lines and user-facing errors to SLog; errors are also raised to OnError's
 * subscribers.
 */
using System;

namespace DorviLin
{
    /// <summary>The service client's log and error report (the GUI shows the errors: OnError).</summary>
    public partial class ServiceClient
    {
        /// <summary>An error for the user: logged, and told to whoever shows them.</summary>
        public static event Action<string> OnError;

        public static void showError(string message)
        {
            SLog.Error(message);
            // The event is copied to a local first, so a handler removed between the null check
            // and the call cannot cause a null call.
            var ev = OnError;
            if (ev != null) ev(message);
        }

        public static void log(string message)
        {
            SLog.Write(message);
        }
    }
}
