namespace Automate.HttpClients
{
    /// <summary>
    /// Kinds of errors a response can carry
    /// </summary>
    public enum ResponseErrorType
    {
        /// <summary>
        /// The numeric values are stated explicitly, so existing members should keep their numbers.
        /// </summary>
        None = 0,
        Protocol = 1,
        Http = 2,
        Exception = 3,
        PolicyViolation = 4
    }
}
