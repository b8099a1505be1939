/*
 * Writes informational, warning and error messages, optionally with an exception or details.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void Error(string message);
        void Error(string message, Exception exception);
        void Error(string message, string details);
        /// <summary>
        /// Metrics may be left out and then default to null.
        /// </summary>
        void Error(string message, Exception exception, IDictionary<string, string> properties, IDictionary<string, double> metrics = null);
    }
}
