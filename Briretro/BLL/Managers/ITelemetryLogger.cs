/*
 * Sends telemetry: dependencies, events, exceptions, metrics, page views, requests and traces. It
 * uses the Application Insights types ExceptionTelemetry and SeverityLevel. The property and
 * metric dictionaries are optional and default to null. Traces can also carry a severity level,
 * properties or both.
 */
using System;
using System.Collections.Generic;
using Microsoft.ApplicationInsights.DataContracts;

namespace Briretro.BLL.Managers
{
    public interface ITelemetryLogger
    {
        /// <summary>
        /// A dependency counts as successful unless success is false.
        /// </summary>
        void TrackDependency(string dependencyName, string commandName, DateTimeOffset start, TimeSpan duration, bool success = true);
        void TrackEvent(string eventName, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);
        void TrackMetric(string name, double value, IDictionary<string, string> properties = null);
        void TrackPageView(string name);
        void TrackRequest(string name, DateTimeOffset startTime, TimeSpan duration, string responseCode, bool success);
        void TrackTrace(string message);
        void TrackTrace(string message, IDictionary<string, string> properties);
        void TrackException(ExceptionTelemetry telemetry);
        void TrackTrace(string message, SeverityLevel severityLevel);
        void TrackTrace(string message, SeverityLevel severityLevel, IDictionary<string, string> properties);
    }
}
