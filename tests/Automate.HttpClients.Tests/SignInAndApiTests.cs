/*
 * xUnit tests that sign in and call the API through the library as a caller would, each against
 * its own StandInServer on a free localhost port. The server uses the users set up in
 * TestHelpers.cs. xUnit creates a new instance for each test, so _server and _log start fresh
 * every time, and Dispose stops the server afterwards. The tests cover sign-in with and without a
 * passcode, a wrong password, and POST, GET, PATCH, PUT and DELETE on a stored item. They also
 * cover token renewal through CustomAuthV1RefreshTokenHandler, both when a token has expired and
 * when the server never issued it.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Automate.HttpClients.CustomAuthV1HttpClient;
using Automate.HttpClients.Logging;
using Xunit;

namespace Automate.HttpClients.Tests
{
    /// <summary>
    /// The jobs, through the library as a caller uses it, against the stand-in server.
    /// </summary>
    public sealed class SignInAndApiTests : IDisposable
    {
        private readonly StandInServer _server = new StandInServer();
        private readonly RecordingLoggingWrapper _log = new RecordingLoggingWrapper();

        public void Dispose() => _server.Dispose();

        /// <summary>
        /// Inside Automate.HttpClients.Tests, the bare name CustomAuthV1HttpClient binds to the
        /// namespace Automate.HttpClients.CustomAuthV1HttpClient, so the class is named through
        /// that namespace. The server is a parameter so that a test with its own short-lived server
        /// can reuse this helper.
        /// </summary>
        private Task<HttpClientResultContainer> SignIn(StandInServer server, string username, string password, string passcode = null)
            => CustomAuthV1HttpClient.CustomAuthV1HttpClient.CreateContainerAsync(server.TokenEndpoint, username, password, passcode, server.ApiAddress, _log);

        [Fact]
        public async Task SignInWithoutSecondFactorGivesClientWhoseCallsReachTheApi()
        {
            var container = await SignIn(_server, "demo", "secret");

            Assert.False(container.TwoFactorRequired);
            // demo has no passcode, so the server signs in at once and sets the absolute expiry
            // eight hours ahead. The minute of slack covers the time between the server reading
            // its clock and this line reading it.
            Assert.InRange(container.AbsoluteExpirationDate, DateTime.UtcNow.AddHours(8).AddMinutes(-1), DateTime.UtcNow.AddHours(8));
            // A 404 for an item never stored shows that the call passed the token check, which
            // would otherwise answer 401.
            Assert.Equal(HttpStatusCode.NotFound, (await container.Client.GetAsync("items/none")).StatusCode);
        }

        [Fact]
        public async Task TwoFactorSignInNeedsThePasscode()
        {
            // twofactor has a passcode, so without one the server answers IsTwoFactorRequired and
            // issues no token. The container then has no Client, and exactly one "Two-factor
            // required" entry must carry a correlation id.
            var withoutPasscode = await SignIn(_server, "twofactor", "secret");
            Assert.True(withoutPasscode.TwoFactorRequired);
            Assert.Null(withoutPasscode.Client);
            Assert.NotEmpty(_log.Entries.Single(e => e.Entry.TryGetValue("MESSAGE", out var message) && message == "Two-factor required").Entry["CORRELATION_ID"]);

            var withPasscode = await SignIn(_server, "twofactor", "secret", "246810");
            Assert.False(withPasscode.TwoFactorRequired);
            Assert.NotNull(withPasscode.Client);
        }

        [Fact]
        public async Task WrongPasswordThrowsAndLogsTheEndpointAndTheTokenError()
        {
            // ThrowsAsync requires the exact type Exception, not a subclass. Its message is
            // expected to be the status name; the server's own text appears only in the logged
            // error description.
            var exception = await Assert.ThrowsAsync<Exception>(() => SignIn(_server, "demo", "wrong"));

            Assert.Equal("Unauthorized", exception.Message);
            Assert.Equal(_server.TokenEndpoint, _log.Entries.Single(e => e.Entry.ContainsKey("TOKEN_ENDPOINT")).Entry["TOKEN_ENDPOINT"]);
            var tokenError = _log.Entries.Single(e => e.Entry.ContainsKey("TOKEN_RESPONSE_ERROR"));
            Assert.Equal("Error", tokenError.Level);
            Assert.Equal("Unauthorized", tokenError.Entry["TOKEN_RESPONSE_ERROR"]);
            Assert.Equal("Unknown user or wrong password", tokenError.Entry["TOKEN_RESPONSE_ERROR_DESCRIPTION"]);
            // Every entry with a CORRELATION_ID key must have a non-empty value.
            Assert.All(_log.Entries.Where(e => e.Entry.ContainsKey("CORRELATION_ID")), e => Assert.NotEmpty(e.Entry["CORRELATION_ID"]));
        }

        [Fact]
        public async Task ApiCallsStoreChangeAndRemoveAnItem()
        {
            var client = (await SignIn(_server, "demo", "secret")).Client;

            // The caller's correlation id is expected back on the response, because the server
            // copies that header from the request.
            var posted = await client.PostAsync("items/1", new { Name = "First", Size = 1 }, "given-correlation-id");
            Assert.Equal("given-correlation-id", posted.GetCorrelationId());
            // Anonymous objects are expected to be sent as compact JSON in property order, which
            // the server stores and returns unchanged.
            Assert.Equal("{\"Name\":\"First\",\"Size\":1}", await client.GetStringAsync("items/1"));

            // PATCH merges only Size into the stored item, so Name survives.
            var patched = await client.PatchAsync("items/1", new { Size = 2 });
            Assert.Equal("{\"Name\":\"First\",\"Size\":2}", await patched.Content.ReadAsStringAsync());

            // PUT replaces the whole body, so Size disappears.
            await client.PutAsync("items/1", new { Name = "Second" });
            Assert.Equal("{\"Name\":\"Second\"}", await client.GetStringAsync("items/1"));

            Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("items/1")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("items/1")).StatusCode);
            // On a 404, GetStringAsync is expected to throw HttpRequestException, whereas GetAsync
            // hands the status back.
            await Assert.ThrowsAsync<HttpRequestException>(() => client.GetStringAsync("items/1"));
        }

        [Fact]
        public async Task ExpiredTokenIsRenewedAtTheRefreshEndpoint()
        {
            // This test uses its own server with one-second tokens, so every token issued below
            // has expired by the end of the 1.5-second wait.
            using (var server = new StandInServer(tokenLifetimeSeconds: 1))
            {
                var container = await SignIn(server, "demo", "secret");

                // A caller's own HttpClient with the library's handler in it.
                var loggingHelper = new LoggingHelper(_log);
                // This token client fetches a first token on its own, apart from the container's
                // sign-in. The handler starts with that token and sits inside a plain HttpClient.
                var tokenClient = new CustomAuthV1TokenClient(server.TokenEndpoint, "demo", "secret", new HttpClientHandler(), loggingHelper);
                var firstToken = (await tokenClient.RequestAsync()).AccessToken;
                var handler = new CustomAuthV1RefreshTokenHandler(tokenClient, firstToken, new HttpClientHandler(), loggingHelper);
                var refreshed = new TaskCompletionSource<string>();
                // TrySetResult keeps the first renewed token even if the event fires again.
                handler.TokenRefreshed += (sender, args) => refreshed.TrySetResult(args.AccessToken);
                var callersClient = new HttpClient(handler) { BaseAddress = new Uri(server.ApiAddress) };

                await Task.Delay(TimeSpan.FromSeconds(1.5));

                // A 404 rather than a 401 after expiry means the request got past the token check,
                // which only a renewed token allows.
                Assert.Equal(HttpStatusCode.NotFound, (await container.Client.GetAsync("items/none")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await callersClient.GetAsync("items/none")).StatusCode);
                // The five-second limit makes a missing renewal fail the test instead of hanging
                // it. The handler must then hold the new token.
                var newToken = await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.NotEqual(firstToken, newToken);
                Assert.Equal(newToken, handler.AccessToken);
            }
        }

        [Fact]
        public async Task RefusedRenewalGivesTheUnauthorizedResponseBack()
        {
            var loggingHelper = new LoggingHelper(_log);
            var tokenClient = new CustomAuthV1TokenClient(_server.TokenEndpoint, "demo", "secret", new HttpClientHandler(), loggingHelper);
            // The server never issued this token, so it refuses it both at the API and at the
            // refresh endpoint. The caller is expected to get the 401 back.
            var handler = new CustomAuthV1RefreshTokenHandler(tokenClient, "not-a-token-of-this-server", new HttpClientHandler(), loggingHelper);
            var client = new HttpClient(handler) { BaseAddress = new Uri(_server.ApiAddress) };

            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("items/none")).StatusCode);
        }
    }
}
