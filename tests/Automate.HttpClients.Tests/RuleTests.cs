/*
 * xUnit tests of how the library reads a token endpoint's answer, marks correlation ids on
 * requests and responses, and logs responses. Most tests build CustomTokenResponse directly, from
 * a body string or from a status, reason and body, and check IsError, ErrorType, Error, ExpiresIn,
 * AbsoluteExpirationDate and TwoFactorRequired. Only one test touches the network, and it aims at
 * a port where nothing listens. The logging test reads the exact entries through
 * RecordingLoggingWrapper from TestHelpers.cs.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Automate.HttpClients.CustomAuthV1HttpClient;
using Automate.HttpClients.Logging;
using Xunit;

namespace Automate.HttpClients.Tests
{
    /// <summary>
    /// How a token endpoint's answer is read.
    /// </summary>
    public class TokenResponseTests
    {
        /// <summary>
        /// An OK body still counts as an error when it carries a Message or error field. A
        /// non-string value is expected back as compact JSON text, so the third case gives
        /// {"Code":7}.
        /// </summary>
        [Theory]
        [InlineData("{\"Message\":\"Refused\"}", "Refused")]
        [InlineData("{\"error\":\"Refused\"}", "Refused")]
        [InlineData("{\"Message\":{\"Code\":7}}", "{\"Code\":7}")]
        public void OkBodyWithAnErrorFieldIsAProtocolError(string body, string error)
        {
            var response = new CustomTokenResponse(body);

            Assert.True(response.IsError);
            Assert.Equal(ResponseErrorType.Protocol, response.ErrorType);
            Assert.Equal(error, response.Error);
        }

        [Fact]
        public void StatusOtherThanOkIsAnHttpErrorWithItsReason()
        {
            // 202 Accepted is not OK, so even a body with an AccessToken is expected to count as
            // an HTTP error, with the reason phrase as its Error.
            var response = new CustomTokenResponse(HttpStatusCode.Accepted, "Accepted", "{\"AccessToken\":\"abc\"}");

            Assert.True(response.IsError);
            Assert.Equal(ResponseErrorType.Http, response.ErrorType);
            Assert.Equal("Accepted", response.Error);
        }

        [Fact]
        public async Task BodyThatIsNotJsonOrEndpointThatDoesNotAnswerGivesAnExceptionResponse()
        {
            // "<html>" is not JSON, so reading it is expected to give the Exception error type
            // instead of throwing.
            Assert.Equal(ResponseErrorType.Exception, new CustomTokenResponse("<html>").ErrorType);

            // FreePort returns a port that it has already released, so nothing listens there and
            // the request is expected to fail. Even so, the response must carry a non-empty
            // correlation id.
            var tokenClient = new CustomAuthV1TokenClient($"http://localhost:{StandInServer.FreePort()}/token", "demo", "secret",
                new HttpClientHandler(), new LoggingHelper(new RecordingLoggingWrapper()));
            var response = await tokenClient.RequestAsync();

            Assert.True(response.IsError);
            Assert.Equal(ResponseErrorType.Exception, response.ErrorType);
            Assert.NotEmpty(response.CorrelationId);
        }

        [Fact]
        public void ExpiresInIsZeroWhenMissingOrPastAndPositiveForAFutureTime()
        {
            // ExpiresIn is expected to be 0 both when ExpirationDate is absent and when it lies in
            // the past. A date one hour ahead only has to give a positive value, since the exact
            // count depends on when the test runs.
            Assert.Equal(0, new CustomTokenResponse("{}").ExpiresIn);
            Assert.Equal(0, new CustomTokenResponse("{\"ExpirationDate\":\"2000-01-01T00:00:00Z\"}").ExpiresIn);
            Assert.True(new CustomTokenResponse($"{{\"ExpirationDate\":\"{DateTime.UtcNow.AddHours(1):O}\"}}").ExpiresIn > 0);
        }

        [Fact]
        public void MissingAbsoluteExpirationDateIsAboutNowAndNullIsTwoFactorRequiredIsFalse()
        {
            // Without AbsoluteExpirationDate, the value is expected to fall in the last minute up
            // to now, in UTC.
            Assert.InRange(new CustomTokenResponse("{}").AbsoluteExpirationDate, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
            Assert.False(new CustomTokenResponse("{\"IsTwoFactorRequired\":null}").TwoFactorRequired);
        }
    }

    public class HttpExtensionsTests
    {
        [Fact]
        public void SetCorrelationIdKeepsAnIdAlreadyThereAndFillsABlankOne()
        {
            // A second SetCorrelationId must not replace the first id. A whitespace-only id is
            // expected to be replaced by a generated GUID.
            var request = new HttpRequestMessage();
            request.SetCorrelationId("first");
            request.SetCorrelationId("second");
            Assert.Equal("first", request.GetCorrelationId());

            var blank = new HttpRequestMessage();
            blank.SetCorrelationId(" ");
            Assert.True(Guid.TryParse(blank.GetCorrelationId(), out _));
        }

        [Fact]
        public void ResponseWithoutCorrelationIdGetsAMissingOne()
        {
            // The Missing_ id generated for a response without one must be stable, so a second
            // read returns the same value.
            var response = new HttpResponseMessage();

            var correlationId = response.GetCorrelationId();

            Assert.StartsWith("Missing_", correlationId);
            Assert.Equal(correlationId, response.GetCorrelationId());
        }

        [Fact]
        public void GetClientIdentityThrowsWhenTheHeaderIsAbsent()
        {
            // A request without the client identity header is expected to throw
            // HttpRequestException rather than return null or an empty value.
            Assert.Throws<HttpRequestException>(() => new HttpRequestMessage().GetClientIdentity());
        }
    }

    public class LoggingHelperTests
    {
        [Fact]
        public async Task LogHttpResponseLogsAFailuresBodyAndOmitsASuccesss()
        {
            var log = new RecordingLoggingWrapper();
            var loggingHelper = new LoggingHelper(log);

            // The BadRequest body is expected in the entry word for word, while the OK body is
            // replaced by a fixed text. Entries are read by index, so these two calls must stay in
            // this order.
            await loggingHelper.LogHttpResponse(new HttpResponseMessage(HttpStatusCode.BadRequest) { Content = new StringContent("bad item") }, "test");
            await loggingHelper.LogHttpResponse(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("secret item") }, "test");

            Assert.Equal("bad item", log.Entries[0].Entry["RESPONSE_CONTENT"]);
            Assert.Equal("Omitted - Call succeeded", log.Entries[1].Entry["RESPONSE_CONTENT"]);
        }
    }
}
