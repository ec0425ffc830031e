/*
 * JSON property names read from token responses; the error description is read from the Message
 * property.
 */
namespace Automate.HttpClients.Constants
{
    public static class CustomTokenResponseConstants
    {
        public const string AccessToken = "AccessToken";
        public const string TokenType = "TokenType";
        public const string ErrorDescription = "Message";
        public const string ExpirationTime = "ExpirationDate";
    }
}
