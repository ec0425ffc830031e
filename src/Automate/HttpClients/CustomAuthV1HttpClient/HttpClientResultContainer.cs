/*
 * Result of CreateContainerAsync: either a ready client with its token expiry, or a null client
 * with TwoFactorRequired set and the current time as the expiry.
 */
using System;
using HttpClients;

namespace Automate.HttpClients.CustomAuthV1HttpClient
{
    public class HttpClientResultContainer
    {
        public IHttpClient Client { get; }

        public bool TwoFactorRequired { get; }

        public DateTime AbsoluteExpirationDate { get; }

        public HttpClientResultContainer(IHttpClient client, bool twoFactorRequired, DateTime absoluteExpirationDate)
        {
            Client = client;
            TwoFactorRequired = twoFactorRequired;
            AbsoluteExpirationDate = absoluteExpirationDate;
        }
    }
}
