using System;
using System.Collections.Generic;

namespace Automate.HttpClients.Logging
{
    /// <summary>
    /// The sink for every log entry; each entry is a flat map of string keys to string values,
    /// which this library keys with names like SOURCE and CONTEXT.
    /// </summary>
    public interface ILoggingWrapper
    {
        /// <summary>
        /// Logs an information.
        /// </summary>
        /// <param name="keyValuePairs">The logging KVPs.</param>
        void LogInformation(IDictionary<string, string> keyValuePairs);

        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="keyValuePairs">The logging KVPs.</param>
        void LogWarning(IDictionary<string, string> keyValuePairs);

        /// <summary>
        /// Logs an error.
        /// </summary>
        /// <param name="keyValuePairs">The logging KVPs.</param>
        void LogError(IDictionary<string, string> keyValuePairs);

        /// <summary>
        /// Logs an exception
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="keyValuePairs">The logging KVPs.</param>
        void LogException<TException>(TException exception, IDictionary<string, string> keyValuePairs) where TException : Exception;
    }
}
