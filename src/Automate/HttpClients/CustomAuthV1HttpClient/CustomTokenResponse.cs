/*
 * Reply from the token endpoint. The base Response parses the body and sets the error state, and
 * this type reads token fields from the JSON. Only the body-parsing constructor fills
 * TwoFactorRequired and AbsoluteExpirationDate; the exception and status constructors leave them
 * false and default.
 */
using System;
using System.Globalization;
using System.Net;
using Newtonsoft.Json.Linq;
using IdentityModel.Client;

namespace Automate.HttpClients.CustomAuthV1HttpClient
{
    public sealed class CustomTokenResponse : Response
    {
        public DateTime CreationTime { get; }
        public DateTime AbsoluteExpirationDate { get; }
        public bool TwoFactorRequired { get; }

        public string CorrelationId { get; set; }

        /// <summary>
        /// Time left until ExpirationDate, measured in ticks rather than seconds: an expiry one
        /// second ahead gives about 10,000,000. Missing, unparsable or past dates give 0, and a
        /// date with no offset is read as UTC.
        /// </summary>
        public long ExpiresIn
        {
            get
            {
                var value = TryGet(Constants.CustomTokenResponseConstants.ExpirationTime);
                if (value != null && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expires))
                {
                    var expiresIn = expires.ToUniversalTime().Ticks - DateTime.UtcNow.Ticks;

                    if (expiresIn > 0)
                    {
                        return expiresIn;
                    }
                }

                return 0;
            }
        }

        public string AccessToken => TryGet(Constants.CustomTokenResponseConstants.AccessToken);

        public string TokenType => TryGet(Constants.CustomTokenResponseConstants.TokenType);

        public string ErrorDescription => TryGet(Constants.CustomTokenResponseConstants.ErrorDescription);

        public CustomTokenResponse(string raw) : base(raw)
        {
            CreationTime = DateTime.UtcNow;
            // True only when the JSON holds IsTwoFactorRequired as true; a missing key or an
            // unparsed body gives false.
            TwoFactorRequired = Json?.Value<bool?>("IsTwoFactorRequired") == true;
            // Falls back to the current time when the key is missing or the body didn't parse.
            AbsoluteExpirationDate = Json?.Value<DateTime?>("AbsoluteExpirationDate") ?? DateTime.UtcNow;
        }

        public CustomTokenResponse(Exception exception) : base(exception)
        {
            CreationTime = DateTime.UtcNow;
        }

        public CustomTokenResponse(HttpStatusCode statusCode, string reason, string content = null) : base(statusCode, reason, content)
        {
            CreationTime = DateTime.UtcNow;
        }
    }
}
