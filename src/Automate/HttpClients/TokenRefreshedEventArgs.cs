/*
 * Data for the TokenRefreshed event: the new access token, and a refresh token that the refresh
 * handler passes as null.
 */
using System;

namespace Automate.HttpClients
{
    public class TokenRefreshedEventArgs : EventArgs
    {
        public string AccessToken { get; }

        public string RefreshToken { get; }

        public TokenRefreshedEventArgs(string accessToken, string refreshToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }
    }
}
