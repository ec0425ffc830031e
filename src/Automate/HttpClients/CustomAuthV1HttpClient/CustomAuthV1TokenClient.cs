/*
 * Talks to the token endpoint. RequestAsync posts the stored credentials as JSON to obtain a
 * token, and RefreshAsync posts an existing token to the endpoint with /refresh appended. Both
 * build a request and pass it to RequestAsyncCore, which adds a fresh correlation id, sends it
 * through a private HttpClient, and turns the outcome into a CustomTokenResponse instead of
 * throwing. That HttpClient wraps the handler given to the constructor, and disposing this object
 * disposes both.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Automate.HttpClients;
using Automate.HttpClients.Constants;
using Newtonsoft.Json;
using Automate.HttpClients.Logging;

namespace Automate.HttpClients.CustomAuthV1HttpClient
{
    public class CustomAuthV1TokenClient : IDisposable
    {
        private readonly Credentials _credentials;
        private readonly HttpClient _client;
        private readonly string _tokenRefreshEndpoint;
        private readonly ILoggingHelper _loggingHelper;
        private bool _disposed;

        public string TokenEndpoint { get; }

        /// <summary>
        /// A null logging helper throws before anything can be logged; a null handler or endpoint
        /// is logged and then throws. Username and password may be null and are serialized as null.
        /// </summary>
        public CustomAuthV1TokenClient(string tokenEndpoint, string username, string password, HttpMessageHandler innerHttpMessageHandler, ILoggingHelper loggingHelper)
        {
            _loggingHelper = loggingHelper ?? throw new ArgumentNullException(nameof(loggingHelper));

            if (innerHttpMessageHandler == null)
            { 
                _loggingHelper.LogError("TokenClient.new", "null http message handler", "Unknown - Refactor needed here");
                throw new ArgumentNullException(nameof(innerHttpMessageHandler));
            }

            if (tokenEndpoint == null)
            { 
                _loggingHelper.LogError("TokenClient.new", "null token endpoint", "Unknown - Refactor needed here");
                throw new ArgumentNullException(nameof(tokenEndpoint));
            }

            TokenEndpoint = tokenEndpoint;
            // For example, auth/token gives auth/token/refresh.
            _tokenRefreshEndpoint = $"{tokenEndpoint}/refresh";

            _credentials = new Credentials
            {
                Username = username,
                Password = password
            };

            _client = new HttpClient(innerHttpMessageHandler);
            // Token calls ask for JSON through the default Accept header.
            _client.DefaultRequestHeaders.Accept.Clear();
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Token calls carry the same ClientId value as the API calls.
            _client.DefaultRequestHeaders.Add(HeaderConstants.ClientIdentityHeaderName, HeaderConstants.ClientCustomHeader);
        }

        /// <summary>
        /// The nested initializer sets a property on the _credentials instance the constructor
        /// created; it doesn't replace the readonly field.
        /// </summary>
        internal static CustomAuthV1TokenClient CreateTwoFactorClient(string tokenEndpoint, string username, string password, string twoFactorToken,
            HttpClientHandler handler, ILoggingHelper loggingHelper)
        {
            return new CustomAuthV1TokenClient(tokenEndpoint, username, password, handler, loggingHelper)
            {
                _credentials =
                {
                    TwoFactorPasscode = twoFactorToken
                }
            };
        }

        /// <summary>
        /// Serialized as the login body, so its property names are the JSON names the endpoint
        /// receives. TwoFactorPasscode stays null unless CreateTwoFactorClient sets it.
        /// </summary>
        class Credentials
        {
            public string Username { get; set; }
            public string Password { get; set; }
            public string TwoFactorPasscode { get; set; }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public async Task<CustomTokenResponse> RequestAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = GetCredentialsMessage();
            return await RequestAsyncCore(request, cancellationToken);
        }

        public async Task<CustomTokenResponse> RefreshAsync(string accessToken, CancellationToken cancellationToken = default(CancellationToken))
        {
            var request = GetRefreshMessage(accessToken);
            return await RequestAsyncCore(request, cancellationToken);
        }

        /// <summary>
        /// Each token call gets a new GUID correlation id, separate from any id carried by the API
        /// request that triggered it.
        /// </summary>
        private async Task<CustomTokenResponse> RequestAsyncCore(HttpRequestMessage request, CancellationToken cancellationToken = default(CancellationToken))
        {
            request.Headers.Add(HeaderConstants.CorrelationIdHeaderName, Guid.NewGuid().ToString());

            HttpResponseMessage response;
            try
            {
                response = await _client.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _loggingHelper.LogException(ex, "TokenClient.RequestAsyncCore", request.GetCorrelationId());
                _loggingHelper.LogHttpRequest(request, "TokenClient.RequestAsyncCore");
                return new CustomTokenResponse(ex) { CorrelationId = request.GetCorrelationId() };
            }

            if (!response.IsSuccessStatusCode)
                await _loggingHelper.LogHttpResponse(response, "TokenClient.RequestAsyncCore");
 
            string content = null;
            if (response.Content != null)
            {
                content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }

            // Only a 200 is parsed as a token. Any other status, including other 2xx codes, goes
            // to the status constructor, which marks an Http error whose Error is the reason
            // phrase; for example, a 204 gives IsError with No Content.
            return response.StatusCode == HttpStatusCode.OK
                ? new CustomTokenResponse(content) { CorrelationId = request.GetCorrelationId() }
                : new CustomTokenResponse(response.StatusCode, response.ReasonPhrase, content) { CorrelationId = request.GetCorrelationId() };
        }

        private HttpRequestMessage GetCredentialsMessage()
        {
            return new HttpRequestMessage(HttpMethod.Post, TokenEndpoint)
            {
                Content = new StringContent(JsonConvert.SerializeObject(_credentials), Encoding.UTF8, "application/json")
            };
        }

        private HttpRequestMessage GetRefreshMessage(string token)
        {
            // The token is sent as a JSON string literal by wrapping it in quotes, so abc becomes
            // "abc".
            return new HttpRequestMessage(HttpMethod.Post, _tokenRefreshEndpoint)
            {
                Content = new StringContent($"\"{token}\"", Encoding.UTF8, "application/json")
            };
        }

        /// <summary>
        /// The _disposed guard makes repeat calls no-ops. Disposing the HttpClient also disposes
        /// the handler given to the constructor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                _client?.Dispose();
            }
        }
    }
}
