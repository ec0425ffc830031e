/*
 * Turns log calls into string dictionaries and hands them to the ILoggingWrapper. Each dictionary
 * starts with SOURCE set to the assembly name, and every method except LogTokenEndpoint adds
 * CONTEXT. The message-style methods share LogMessageCore, which adds MESSAGE and CORRELATION_ID
 * and passes the dictionary to the wrapper method for that level.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Automate.HttpClients.CustomAuthV1HttpClient;

namespace Automate.HttpClients.Logging
{
    public class LoggingHelper : ILoggingHelper
    {
        private const string AssemblyName = "Automate.HttpClients";
        private readonly ILoggingWrapper _loggingWrapper;
        private readonly string _newLine = Environment.NewLine;

        public LoggingHelper(ILoggingWrapper loggingWrapper)
        {
            _loggingWrapper = loggingWrapper;
        }

        public void LogException(Exception exception, string context, string correlationId)
        {
            var keyValuePairs = CreateDefaultKeyValuePairs(context);

            keyValuePairs.Add("CORRELATION_ID", correlationId);

            _loggingWrapper.LogException(exception, keyValuePairs);
        }

        public void LogInformation(string context, string message, string correlationId)
            => LogMessageCore(context, message, correlationId, _loggingWrapper.LogInformation);

        public void LogWarning(string context, string message, string correlationId)
            => LogMessageCore(context, message, correlationId, _loggingWrapper.LogWarning);

        public void LogError(string context, string message, string correlationId)
            => LogMessageCore(context, message, correlationId, _loggingWrapper.LogError);

        /// <summary>
        /// Reads the body only for failed responses. The correlation id comes from the response
        /// header; when that is absent or blank, GetCorrelationId writes a Missing_ id into the
        /// response headers as a side effect. The entry is logged at information level whatever the
        /// status.
        /// </summary>
        public async Task LogHttpResponse(HttpResponseMessage response, string context)
        {
            var responseContent = response.IsSuccessStatusCode ?
                "Omitted - Call succeeded" :
                await response.Content.ReadAsStringAsync();

            var keyValuePairs = CreateDefaultKeyValuePairs(context);

            keyValuePairs.Add("CORRELATION_ID", response.GetCorrelationId());
            keyValuePairs.Add("RESPONSE_STATUS_CODE", response.StatusCode.ToString());
            keyValuePairs.Add("RESPONSE_CONTENT", responseContent);

            _loggingWrapper.LogInformation(keyValuePairs);
        }

        public void LogHttpRequest(HttpRequestMessage request, string context)
        {
            var keyValuePairs = CreateDefaultKeyValuePairs(context);

            // Throws if the request has no RequestUri.
            keyValuePairs.Add("REQUEST_URI", request.RequestUri.ToString());

            _loggingWrapper.LogInformation(keyValuePairs);
        }

        #region Custom

        /// <summary>
        /// Logged at error level; Error and ErrorDescription may be null and are stored as null
        /// values.
        /// </summary>
        public void LogTokenResponse(CustomTokenResponse response, string context)
        {
            var keyValuePairs = CreateDefaultKeyValuePairs(context);

            keyValuePairs.Add("TOKEN_RESPONSE_ERROR", response.Error);
            keyValuePairs.Add("TOKEN_RESPONSE_ERROR_DESCRIPTION", response.ErrorDescription);

            _loggingWrapper.LogError(keyValuePairs);
        }

        /// <summary>
        /// No CONTEXT entry here, only SOURCE plus the three given values.
        /// </summary>
        public void LogTokenEndpoint(string baseAddress, string tokenEndpoint, string correlationId)
        {
            var keyValuePairs = CreateDefaultKeyValuePairs();

            keyValuePairs.Add("CORRELATION_ID", correlationId);
            keyValuePairs.Add("BASE_ADDRESS", baseAddress);
            keyValuePairs.Add("TOKEN_ENDPOINT", tokenEndpoint);

            _loggingWrapper.LogInformation(keyValuePairs);
        }

        #endregion Custom

        #region HelperMethods

        /// <summary>
        /// A new dictionary is built per call, so entries from one log call never leak into
        /// another. Each key must be added only once, because Dictionary.Add throws on duplicates.
        /// </summary>
        private static IDictionary<string, string> CreateDefaultKeyValuePairs()
        => new Dictionary<string, string>
        {
            { "SOURCE", AssemblyName }
        };

        private static IDictionary<string, string> CreateDefaultKeyValuePairs(string context)
        {
            var keyValuePairs = CreateDefaultKeyValuePairs();

            keyValuePairs.Add("CONTEXT", context);

            return keyValuePairs;
        }

        /// <summary>
        /// The action chooses the wrapper level, so the three message methods differ only in which
        /// wrapper method receives the dictionary.
        /// </summary>
        private void LogMessageCore(string context, string message, string correlationId, Action<IDictionary<string, string>> action)
        {
            var keyValuePairs = CreateDefaultKeyValuePairs(context);

            keyValuePairs.Add("MESSAGE", message);
            keyValuePairs.Add("CORRELATION_ID", correlationId);

            action(keyValuePairs);
        }

        #endregion HelperMethods
    }
}
