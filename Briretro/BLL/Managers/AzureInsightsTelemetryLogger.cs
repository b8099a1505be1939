/*
 * Exception logging for Web API that hands every logged exception to the base ExceptionLogger
 * unchanged, combined with an ITelemetryLogger implementation whose tracking methods all have
 * empty bodies. Calls through the telemetry interface return immediately and record nothing, so
 * only the exception-logger path does any work.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http.ExceptionHandling;
using Microsoft.ApplicationInsights.DataContracts;

namespace Briretro.BLL.Managers
{
    public class AzureInsightsTelemetryLogger : ExceptionLogger, ITelemetryLogger
    {
        /// <summary>
        /// Does nothing beyond the base ExceptionLogger behaviour; no exception details are sent to
        /// any telemetry sink here.
        /// </summary>
        public override void Log(ExceptionLoggerContext context)
        {
            base.Log(context);
        }

        #region ITelemetryLogger

        /// <summary>
        /// Every member in this region has an empty body, so dependency, event, exception, metric,
        /// page-view, request and trace calls are accepted and discarded.
        /// </summary>
        public void TrackDependency(string dependencyName, string commandName, DateTimeOffset start,
            TimeSpan duration, bool success = true)
        {
        }

        public void TrackEvent(string eventName, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null)
        {
        }

        public void TrackException(Exception exception, IDictionary<string, string> properties = null,
            IDictionary<string, double> metrics = null)
        {
        }

        public void TrackMetric(string name, double value, IDictionary<string, string> properties = null)
        {
        }

        public void TrackPageView(string name)
        {
        }

        public void TrackRequest(string name, DateTimeOffset startTime, TimeSpan duration, string responseCode,
            bool success)
        {
        }

        public void TrackTrace(string message)
        {
        }

        public void TrackTrace(string message, IDictionary<string, string> properties)
        {
        }

        /// <summary>
        /// Overload taking a ready-built ExceptionTelemetry instead of a raw exception; also a
        /// no-op.
        /// </summary>
        public void TrackException(ExceptionTelemetry telemetry)
        {
        }

        public void TrackTrace(string message, SeverityLevel severityLevel)
        {
        }

        public void TrackTrace(string message, SeverityLevel severityLevel, IDictionary<string, string> properties)
        {
        }

        #endregion ITelemetryLogger
    }
}
