/*
 * Declares log levels from Trace to Fatal and a logging interface recording events and exceptions,
 * each with optional string properties.
 */
using System;
using System.Collections.Generic;

namespace CALDATO.Xamarin.Common.Services
{
    public enum AppLogLevel
    {
        Trace,
        Debug,
        Info,
        Warning,
        Error,
        Critical,
        Fatal
    }

    /// <summary>
    /// The app's log, handed in by the app through the DependencyService.
    /// </summary>
    public interface ILogging
    {
        void LogEvent(AppLogLevel level, string message, Dictionary<string, string> properties = null);

        void LogException(Exception exception, bool handled, string message, Dictionary<string, string> properties = null);

        /// <summary>
        /// Forwards with handled set to true, so implementers need only write the other two
        /// members.
        /// </summary>
        void LogException(Exception exception, string message, Dictionary<string, string> properties = null) =>
            LogException(exception, true, message, properties);
    }
}
