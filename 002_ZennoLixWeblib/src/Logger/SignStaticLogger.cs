/*
 * Sends error messages to the registered System.Diagnostics trace listeners.
 */
using System.Diagnostics;

namespace SignApp.Web.Logger
{
    public static class SignStaticLogger
    {
        public static void LogError(string message)
        {
            Trace.TraceError(message);
        }
    }
}
