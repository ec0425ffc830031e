using Automate.HttpClients.CustomAuthV1HttpClient;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Automate.HttpClients.Logging
{
    /// <summary>
    /// Common interface for <see cref="LoggingHelper"/>
    /// </summary>
    public interface ILoggingHelper
    {
        /// <summary>
        /// Logs the exception.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="context">The context.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        void LogException(Exception exception, string context, string correlationId);

        /// <summary>
        /// Logs an information.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="message">The message.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        void LogInformation(string context, string message, string correlationId);

        /// <summary>
        /// Logs a warning.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="message">The message.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        void LogWarning(string context, string message, string correlationId);

        /// <summary>
        /// Logs an error.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="message">The message.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        void LogError(string context, string message, string correlationId);

        /// <summary>
        /// Logs a Http Response.
        /// </summary>
        /// <param name="response">The Http Response.</param>
        /// <param name="context">The context.</param>
        Task LogHttpResponse(HttpResponseMessage response, string context);

        /// <summary>
        /// Logs the Http Request.
        /// </summary>
        /// <param name="request">The Http Request.</param>
        /// <param name="context">The context.</param>
        void LogHttpRequest(HttpRequestMessage request, string context);

        /// <summary>
        /// Logs the token response.
        /// </summary>
        /// <param name="response">The token response.</param>
        /// <param name="context">The context.</param>
        void LogTokenResponse(CustomTokenResponse response, string context);

        /// <summary>
        /// Logs the token endpoint.
        /// </summary>
        /// <param name="baseAddress">The base address.</param>
        /// <param name="tokenEndpoint">The token endpoint.</param>
        /// <param name="correlationId">The correlation identifier.</param>
        void LogTokenEndpoint(string baseAddress, string tokenEndpoint, string correlationId);
    }
}
