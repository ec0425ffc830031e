/*
 * Header names, and the client identity value, that the token client and the API client attach to
 * their outgoing requests.
 */
namespace Automate.HttpClients.Constants
{
    /// <summary>
    /// Http header constants
    /// </summary>
    public static class HeaderConstants
    {
        internal const string ClientCustomHeader = "CLIENT_ID_PLACEHOLDER";
        internal const string CorrelationIdHeaderName = "correlation-id";
        internal const string ClientIdentityHeaderName = "ClientId";
    }
}
