/*
 * Writes every message through System.Diagnostics.Trace at its level, information, warning or
 * error. An exception is added on a new line after its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Briretro.BLL.Managers
{
    public class Logger : ILogger
    {
        public void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        public void Warn(string message)
        {
            Trace.TraceWarning(message);
        }

        public void Warn(string message, Exception exception)
        {
            Trace.TraceWarning(message + Environment.NewLine + exception);
        }

        public void Error(string message)
        {
            Trace.TraceError(message);
        }

        public void Error(string message, Exception exception)
        {
            Trace.TraceError(message + Environment.NewLine + exception);
        }

        public void Error(string message, string details)
        {
            // The details are appended with no separator between message and details.
            Trace.TraceError(message + details);
        }

        public void Error(string message, Exception exception, IDictionary<string, string> properties, IDictionary<string, double> metrics = null)
        {
            // Only the message and exception reach the trace; the properties and metrics are not
            // written.
            Error(message, exception);
        }
    }
}
