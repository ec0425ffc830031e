/*
 * Builds an authenticated API client. CreateContainerAsync logs in at a token endpoint with a
 * username, password and passcode. On success it wraps a HttpClient whose pipeline runs through
 * CustomAuthV1RefreshTokenHandler. The token client and the refresh handler share one
 * HttpClientHandler. Every public send method funnels into SendAsync(HttpRequestMessage, ...),
 * which stamps a correlation id and the ClientId header and logs before handing off; the refresh
 * handler then adds the bearer token and retries once on a 401. When two-factor is still required,
 * no client is built and the container says so.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using HttpClients;
using Newtonsoft.Json;
using Automate.HttpClients;
using Automate.HttpClients.Logging;

namespace Automate.HttpClients.CustomAuthV1HttpClient
{
    public sealed class CustomAuthV1HttpClient : IHttpClient
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Built once and reused for every PatchAsync call.
        /// </summary>
        private readonly HttpMethod _patchMethod = new HttpMethod("PATCH");
        private readonly ILoggingHelper _loggingHelper;

        public Uri BaseAddress => _httpClient?.BaseAddress;

        /// <summary>
        /// Private: instances come only from CreateContainerAsync, which supplies a HttpClient
        /// already wired to the refresh handler.
        /// </summary>
        private CustomAuthV1HttpClient(HttpClient httpClient, ILoggingHelper loggingHelper)
        {
            _httpClient = httpClient;
            _loggingHelper = loggingHelper;
        }

        public async Task<string> GetStringAsync(string path, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var response = await SendAsync(HttpMethod.Get, path, correlationId, cancellationToken);
            // A status other than success throws HttpRequestException instead of returning the
            // error body as the result.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public async Task<HttpResponseMessage> GetAsync(string path, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SendAsync(HttpMethod.Get, path, correlationId, cancellationToken);
        }

        public async Task<HttpResponseMessage> PostAsync<T>(string path, T item, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SendAsync(HttpMethod.Post, path, item, correlationId, cancellationToken);
        }

        public async Task<HttpResponseMessage> DeleteAsync(string path, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SendAsync(HttpMethod.Delete, path, correlationId, cancellationToken);
        }

        public async Task<HttpResponseMessage> PutAsync<T>(string path, T item, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            return await SendAsync(HttpMethod.Put, path, item, correlationId, cancellationToken);
        }

        public async Task<HttpResponseMessage> PatchAsync<T>(string path, T item, string correlationId = null, CancellationToken cancellationToken = default)
        {
            return await SendAsync(_patchMethod, path, item, correlationId, cancellationToken);
        }

        /// <summary>
        /// Serializes item with Json.NET as a UTF-8 application/json body; a null item is sent as
        /// the literal null.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync<T>(HttpMethod method, string path, T item, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var requestMessage = new HttpRequestMessage(method, path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(item), Encoding.UTF8, "application/json")
            };

            return await SendAsync(requestMessage, correlationId, cancellationToken);
        }

        /// <summary>
        /// The correlation id is added only when the request lacks one, and a blank id gets a new
        /// GUID. The ClientId header is added on each call, so sending the same request object
        /// through here twice adds a second value.
        /// </summary>
        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, string correlationId, CancellationToken cancellationToken = default)
        {
            request.SetCorrelationId(correlationId);
            request.SetClientIdentity(Constants.HeaderConstants.ClientCustomHeader);

            // Logs with the id read back from the header: the existing id, the caller's id, or the
            // GUID generated just above.
            _loggingHelper.LogInformation("HttpClient.SendAsync", "Invoking SendAsync", request.GetCorrelationId());

            return await _httpClient.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Body-less variant used by GET and DELETE.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string correlationId = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            var requestMessage = new HttpRequestMessage(method, path);
            return await SendAsync(requestMessage, correlationId, cancellationToken);
        }

        /// <summary>
        /// The passcode goes into the credentials body as the two-factor value. There are three
        /// outcomes: a token error throws, a two-factor requirement returns a container with a null
        /// client, and success returns a ready client with the token's expiry.
        /// </summary>
        public static async Task<HttpClientResultContainer> CreateContainerAsync(string tokenEndpoint, string username, string password, string passcode, string baseAddress,
            ILoggingWrapper loggingWrapper)
        {
            var loggingHelper = new LoggingHelper(loggingWrapper);
            var addressUri = new Uri(baseAddress);
            // This one handler serves both the token client and, as its inner handler, the refresh
            // handler. Disposing the token client also disposes the handler, so that happens only
            // on the paths that return no client.
            var handler = new HttpClientHandler();

            var tokenClient = CustomAuthV1TokenClient.CreateTwoFactorClient(tokenEndpoint, username, password, passcode, handler, loggingHelper);

            var tokenResponse = await GetTokenResponseAsync(tokenClient);

            // IsError covers transport exceptions, unparsable bodies, non-200 statuses, and a
            // Message or error property in the body.
            if (tokenResponse.IsError)
            {
                loggingHelper.LogTokenEndpoint(baseAddress, tokenEndpoint, tokenResponse.CorrelationId);
                loggingHelper.LogTokenResponse(tokenResponse, "CreateContainerAsync");

                tokenClient.Dispose();
                // The thrown message is the token response's Error text, with any transport
                // exception as the inner exception.
                throw new Exception(tokenResponse.Error, tokenResponse.Exception);
            }

            if (tokenResponse.TwoFactorRequired)
            {
                loggingHelper.LogInformation("CreateContainerAsync", "Two-factor required", tokenResponse.CorrelationId);
                tokenClient.Dispose();
                // No token was issued, so the expiry is just the current time.
                return new HttpClientResultContainer(null, true, DateTime.UtcNow);
            }

            // The token client stays alive inside the refresh handler for later refresh calls.
            var refreshHandler = new CustomAuthV1RefreshTokenHandler(tokenClient, tokenResponse.AccessToken, handler, loggingHelper);
            var client = new HttpClient(refreshHandler)
            {
                BaseAddress = addressUri
            };

            var wrapper = new CustomAuthV1HttpClient(client, loggingHelper);

            // AbsoluteExpirationDate comes from the token body, or is the parse time if the body
            // lacks it.
            return new HttpClientResultContainer(wrapper, false, tokenResponse.AbsoluteExpirationDate);
        }

        /// <summary>
        /// ConfigureAwait(false) keeps the token request from resuming on the caller's
        /// synchronization context.
        /// </summary>
        private static async Task<CustomTokenResponse> GetTokenResponseAsync(CustomAuthV1TokenClient tokenClient)
        {
            return await tokenClient.RequestAsync().ConfigureAwait(false);
        }
    }
}
