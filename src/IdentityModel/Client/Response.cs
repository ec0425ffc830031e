using System;
using System.Net;
using Automate.HttpClients;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IdentityModel.Client
{
    /// <summary>
    /// Base class for response messages
    /// </summary>
    public abstract class Response
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Response"/> class.
        /// </summary>
        /// <param name="raw">The raw.</param>
        protected Response(string raw)
        {
            // Starts as no error; a parse failure or an error field found in the JSON below
            // overrides it.
            ErrorType = ResponseErrorType.None;

            Raw = raw;

            try
            {
                // A body that is not a JSON object, including null or empty text, lands in the
                // catch and makes this an exception response.
                Json = JObject.Parse(raw);
            }
            catch (Exception ex)
            {
                ErrorType = ResponseErrorType.Exception;
                Exception = ex;
                return;
            }

            // Error reads ErrorType, which is still None here, so it looks for a "Message" or
            // "error" field in the parsed JSON.
            if (string.IsNullOrWhiteSpace(Error))
            {
                // No HTTP status exists on this path, so one is inferred: OK when the JSON carries
                // no error, BadRequest when it does.
                HttpStatusCode = HttpStatusCode.OK;
            }
            else
            {
                HttpStatusCode = HttpStatusCode.BadRequest;
                ErrorType = ResponseErrorType.Protocol;
            }
        }

        protected Response(Exception exception)
        {
            Exception = exception;
            ErrorType = ResponseErrorType.Exception;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Response"/> class.
        /// </summary>
        /// <param name="statusCode">The status code.</param>
        /// <param name="reason">The reason.</param>
        /// <param name="content">The content.</param>
        protected Response(HttpStatusCode statusCode, string reason, string content = null)
        {
            HttpStatusCode = statusCode;
            HttpErrorReason = reason;

            // Any status other than OK, including other 2xx codes, counts as an HTTP error.
            if (statusCode != HttpStatusCode.OK)
                ErrorType = ResponseErrorType.Http;

            if (content != null)
            {
                Raw = content;

                // A body that is not JSON is kept only as Raw; the HTTP error type stays in place
                // and Json stays null.
                try
                {
                    Json = JObject.Parse(content);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Gets the raw response.
        /// </summary>
        public string Raw { get; }

        /// <summary>
        /// Gets the json.
        /// </summary>
        public JObject Json { get; }

        /// <summary>
        /// Gets the exception.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is error.
        /// </summary>
        /// <value><c>true</c> if this instance is error; otherwise, <c>false</c>.</value>
        public bool IsError => !string.IsNullOrEmpty(Error);

        /// <summary>
        /// Gets the type of the error.
        /// </summary>
        public ResponseErrorType ErrorType { get; }

        /// <summary>
        /// Gets the HTTP status code.
        /// </summary>
        public HttpStatusCode HttpStatusCode { get; }

        /// <summary>
        /// Gets the HTTP error reason.
        /// </summary>
        public string HttpErrorReason { get; }

        /// <summary>
        /// Gets the error.
        /// </summary>
        public string Error
        {
            get
            {
                // The source of the message depends on the error type, so IsError is true for any
                // type that yields a non-empty text.
                switch (ErrorType)
                {
                    case ResponseErrorType.Http:
                        return HttpErrorReason;
                    case ResponseErrorType.Exception:
                        return Exception.Message;

                    default:
                        // Returns null when Json is null or neither field is present, which makes
                        // IsError false.
                        return TryGet("Message") ?? TryGet("error");
                }
            }
        }

        /// <summary>
        /// Gets the custom value from the JSON response
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public string TryGet(string name)
        {
            // The cast turns a missing key into null; a value that is an object or array comes back
            // as its JSON text.
            return Json?[name] is JContainer container ? container.ToString(Formatting.None) : (string)Json?[name];
        }
    }
}
