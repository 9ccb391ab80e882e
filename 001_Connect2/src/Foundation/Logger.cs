using System;
using System.Diagnostics;

namespace ConnectTo.Foundation.Core
{
    /// <summary>
    /// Writes to the trace listeners of the settings file, the program's log.
    /// </summary>
    public class Logger
    {
        public void Error(Exception exception, string message)
        {
            Trace.TraceError("{0}: {1}", message, exception);
        }

        public void Warn(string message)
        {
            Trace.TraceWarning(message);
        }
    }
}
