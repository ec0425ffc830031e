using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace HttpClients
{
    /// <summary>
    /// A http client that cannot be mutated outside of the http container
    /// </summary>
    /// <remarks>
    /// This design was chosen to prevent unforseen changes to a http resource that is thought to be immutable
    /// </remarks>
    public interface IHttpClient
    {
        /// <summary>
        /// Gets the base address.
        /// </summary>
        Uri BaseAddress { get; }

        /// <summary>
        /// Gets the specified path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<string> GetStringAsync(string path, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes GET request at specified path
        /// </summary>
        /// <param name="path">The web api path.</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> GetAsync(string path, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes POST request at specified path
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="path">The web api path.</param>
        /// <param name="item">The resource to post</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> PostAsync<T>(string path, T item, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes DELETE request at specified path
        /// </summary>
        /// <param name="path">The web api path.</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> DeleteAsync(string path, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes PUT request at specified path
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="path">The web api path.</param>
        /// <param name="item">The resource to put</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> PutAsync<T>(string path, T item, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes PATCH request at specified path
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="path">The web api path.</param>
        /// <param name="item">The resource to patch</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> PatchAsync<T>(string path, T item, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Invokes specified HttpMethod at specified path
        /// </summary>
        /// <typeparam name="T">Generic type</typeparam>
        /// <param name="method">The HTTP method.</param>
        /// <param name="path">The web api path.</param>
        /// <param name="item">The resource to post</param>
        /// <param name="correlationId">Correlation ID</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> SendAsync<T>(HttpMethod method, string path, T item, string correlationId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Sends the specified request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="correlationId">The correlation id.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string correlationId, CancellationToken cancellationToken = default);
    }
}
