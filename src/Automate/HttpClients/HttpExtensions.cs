using Automate.HttpClients.Constants;
using System;
using System.Linq;
using System.Net.Http;

namespace Automate.HttpClients
{
    /// <summary>
    /// The one stop shop for applying correlation-id to client requests and responses
    /// </summary>
    public static class HttpExtensions
    {
        /// <summary>
        /// Sets the correlation identifier.
        /// </summary>
        /// <param name="request">The request.</param>
        public static void SetCorrelationId(this HttpRequestMessage request, string correlationId)
        {
            // An id that is already present is kept, so calling this again for the same request
            // never adds a second header value.
            var id = request.GetCorrelationId();

            if (id != null)
                return;

            // A null or blank id is replaced by a new GUID, so every request that passes through
            // here carries an id.
            request.Headers.Add(HeaderConstants.CorrelationIdHeaderName, string.IsNullOrWhiteSpace(correlationId) ? Guid.NewGuid().ToString() : correlationId);
        }

        /// <summary>
        /// Gets the correlation identifier.
        /// </summary>
        /// <param name="request">The request.</param>
        public static string GetCorrelationId(this HttpRequestMessage request)
        {
            if (request.Headers.TryGetValues(HeaderConstants.CorrelationIdHeaderName, out var headerValues))
                return headerValues.FirstOrDefault();

            return null;
        }

        /// <summary>
        /// Gets the correlation identifier.
        /// </summary>
        /// <param name="response">The response.</param>
        public static string GetCorrelationId(this HttpResponseMessage response)
        {
            if (response.Headers.TryGetValues(HeaderConstants.CorrelationIdHeaderName, out var headerValues))
            {
                // The first non-empty value wins; blank values alone are treated as if the header
                // were missing.
                var correlationId = headerValues
                    .ToList()
                    .Find(x => !string.IsNullOrEmpty(x));

                if (correlationId != null)
                {
                    return correlationId;
                }
                else
                {
                    // This is to overwrite an invalid value
                    response.Headers.Remove(HeaderConstants.CorrelationIdHeaderName);
                }
            }

            // Every response ends up with an id, so the log entry always has one; the "Missing_"
            // prefix marks ids made up on the client side.
            var missingCorrelationId = $"Missing_{Guid.NewGuid()}";
            // Reading the id adds this header to the response, so the call changes the response it
            // reads.
            response.Headers.Add(HeaderConstants.CorrelationIdHeaderName, missingCorrelationId);
            return missingCorrelationId;
        }

        /// <summary>
        /// Sets the client identity in http request header.
        /// </summary>
        /// <param name = "request">The request.</param>
        /// <param name = "identity">The identity.</param>
        public static void SetClientIdentity(this HttpRequestMessage request, string identity)
            => request.Headers.Add(HeaderConstants.ClientIdentityHeaderName, identity ?? throw new ArgumentNullException(nameof(identity)));

        /// <summary>
        /// Gets the client identity in http request header.
        /// </summary>
        /// <param name = "request">The request.</param>
        public static string GetClientIdentity(this HttpRequestMessage request)
        {
            // Only the first value is returned when the header repeats; when it is absent this
            // throws instead of returning null.
            if (request.Headers.TryGetValues(HeaderConstants.ClientIdentityHeaderName, out var headerValues))
                return headerValues?.First();

            throw new HttpRequestException("Client Identity missing");
        }
    }
}
