/*
 * Message handler that puts a bearer token on each outgoing request. When the server answers 401,
 * it refreshes the token through the token client and resends once. After construction, every read
 * or write of _accessToken goes through a one-slot semaphore with a two-second timeout, so a
 * refresh and concurrent reads don't interleave. A timed-out wait yields null or false rather than
 * blocking further. After a successful refresh, TokenRefreshed subscribers are notified on a
 * background task.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Automate.HttpClients;
using Automate.HttpClients.Logging;

namespace Automate.HttpClients.CustomAuthV1HttpClient
{
    public sealed class CustomAuthV1RefreshTokenHandler : DelegatingHandler
    {
        /// <summary>
        /// Caps every wait on _lock. For example, a refresh that holds the lock for three seconds
        /// makes a concurrent read give up after two.
        /// </summary>
        private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(2);

        private readonly CustomAuthV1TokenClient _tokenClient;
        private readonly ILoggingHelper _loggingHelper;

        private string _accessToken;
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private bool _disposed;

        public string AccessToken
        {
            get
            {
                // Blocking wait that returns null when the lock isn't free within LockTimeout;
                // SendAsync then builds the Bearer header from that null.
                if (_lock.Wait(LockTimeout))
                {
                    try
                    {
                        return _accessToken;
                    }
                    finally
                    {
                        _lock.Release();
                    }
                }

                _loggingHelper.LogWarning("RefreshTokenHandler.AccessToken", "Couldn't wait for lock", "Unknown - Refactor needed here");
                return null;
            }
        }

        /// <summary>
        /// Starts with an empty delegate, so GetInvocationList always has a non-null event to run
        /// on.
        /// </summary>
        public event EventHandler<TokenRefreshedEventArgs> TokenRefreshed = delegate { };

        public CustomAuthV1RefreshTokenHandler(CustomAuthV1TokenClient tokenClient, string accessToken, HttpMessageHandler innerHandler, ILoggingHelper loggingHelper)
        {
            _tokenClient = tokenClient;
            _accessToken = accessToken;
            _loggingHelper = loggingHelper;
            // With no inner handler given, a new HttpClientHandler becomes the end of the
            // pipeline.
            InnerHandler = innerHandler ?? new HttpClientHandler();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Ensures a correlation id exists. If the header is absent, GetCorrelationId yields
            // null and SetCorrelationId adds a new GUID; an existing header is left alone.
            request.SetCorrelationId(request.GetCorrelationId());

            var correlationId = request.GetCorrelationId();
            var accessToken = await GetAccessTokenAsync(cancellationToken);

            // Empty covers both a token never issued and a lock timeout in GetAccessTokenAsync;
            // both are treated as needing a refresh. A failed refresh returns a locally built 401
            // without contacting the server.
            if (string.IsNullOrEmpty(accessToken))
            {
                _loggingHelper.LogWarning("TokenRefreshHandler.SendAsync", "accessToken is empty", correlationId);

                if (!await RefreshTokenAsync(cancellationToken))
                {
                    _loggingHelper.LogError("TokenRefreshHandler.SendAsync", "Failed to refresh token", correlationId);
                    return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                }
            }

            // Reads the property rather than the local, so a token refreshed just above is used.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            // Any status other than 401 is returned as is; failures are logged first, which reads
            // their body.
            if (response.StatusCode != HttpStatusCode.Unauthorized)
            {
                if (!response.IsSuccessStatusCode)
                    await _loggingHelper.LogHttpResponse(response, "TokenRefreshHandler.SendAsync");

                return response;
            }

            _loggingHelper.LogError("TokenRefreshHandler.SendAsync", "Unauthorized", correlationId);

            // Only one retry happens. If the refresh fails, the original 401 goes back to the
            // caller; the second response is returned whatever its status.
            if (!await RefreshTokenAsync(cancellationToken))
            {
                _loggingHelper.LogError("TokenRefreshHandler.SendAsync", "Failed to refresh token", correlationId);
                return response;
            }

            // Releases the 401 response before resending the same request with the new token.
            response.Dispose();

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
            return await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Disposes the semaphore once. base.Dispose also disposes the inner handler, which
        /// CreateContainerAsync shares with the token client.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                _lock.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Exchanges the current token for a new one while holding the lock, so concurrent
        /// refreshes run one at a time. Returns false when the lock times out or the endpoint
        /// reports an error, and in both cases _accessToken is left unchanged. Cancellation throws
        /// from the wait.
        /// </summary>
        private async Task<bool> RefreshTokenAsync(CancellationToken cancellationToken)
        {
            if (await _lock.WaitAsync(LockTimeout, cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    var response = await _tokenClient.RefreshAsync(_accessToken, cancellationToken).ConfigureAwait(false);

                    if (response.IsError)
                    {
                        _loggingHelper.LogTokenResponse(response, "TokenRefreshHandler.RefreshTokenAsync");
                        return false;
                    }

                    _accessToken = response.AccessToken;

                    // Subscribers run on a thread-pool task that this method doesn't wait for, so
                    // true is returned and the lock released before they finish. Each subscriber
                    // is called separately and its exception is logged, so one failure doesn't
                    // skip the rest. RefreshToken in the args is null here.
                    Task.Run(() =>
                    {
                        foreach (var subscriber in TokenRefreshed.GetInvocationList())
                        {
                            try
                            {
                                ((EventHandler<TokenRefreshedEventArgs>)subscriber).Invoke(this, new TokenRefreshedEventArgs(response.AccessToken, null));
                            }
                            catch (Exception e)
                            {
                                _loggingHelper.LogException(e, "TokenRefreshHandler.RefreshTokenAsync: TokenRefreshed delegates", response.CorrelationId);
                            }
                        }
                    }).ConfigureAwait(false);

                    return true;
                }
                finally
                {
                    _lock.Release();
                }
            }

            return false;
        }

        /// <summary>
        /// Async counterpart of the AccessToken getter; returns null on timeout.
        /// </summary>
        private async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken)
        {
            if (await _lock.WaitAsync(LockTimeout, cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    return _accessToken;
                }
                finally
                {
                    _lock.Release();
                }
            }

            return null;
        }
    }
}
