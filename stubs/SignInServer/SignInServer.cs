// A plain stand-in for the sign-in and API server that Automate.HttpClients talks to; it is not
// that server. Written from what the library sends and reads: tokens at <prefix>token and
// <prefix>token/refresh, and a small in-memory JSON store under <prefix>api/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public sealed class SignInServer : IDisposable
    {
        private const string CorrelationIdHeaderName = "correlation-id";

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _prefixPath;
        private readonly TimeSpan _tokenLifetime;
        // User name to { user name, password, passcode (optional) }.
        private readonly Dictionary<string, string[]> _users = new Dictionary<string, string[]>();
        private readonly Dictionary<string, (DateTime ExpirationDate, DateTime AbsoluteExpirationDate)> _tokens =
            new Dictionary<string, (DateTime, DateTime)>();
        private readonly Dictionary<string, string> _store = new Dictionary<string, string>();

        /// <param name="users">Each as "user:password" or "user:password:passcode".</param>
        public SignInServer(string prefix, int tokenLifetimeSeconds, params string[] users)
        {
            _listener.Prefixes.Add(prefix);
            _prefixPath = new Uri(prefix).AbsolutePath;
            _tokenLifetime = TimeSpan.FromSeconds(tokenLifetimeSeconds);

            foreach (var user in users)
            {
                var fields = user.Split(':');
                _users[fields[0]] = fields;
            }
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(ServeAsync);
        }

        public void Dispose() => _listener.Close();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }

                Handle(context);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            var path = request.Url.AbsolutePath.Substring(_prefixPath.Length);
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            (int Status, string Body) answer;
            try
            {
                answer = request.HttpMethod == "POST" && path == "token" ? SignIn(JObject.Parse(body))
                    : request.HttpMethod == "POST" && path == "token/refresh" ? Refresh(JsonConvert.DeserializeObject<string>(body))
                    : path.StartsWith("api/") ? Api(request.HttpMethod, path, request.Headers["Authorization"], body)
                    : (404, null);
            }
            catch (JsonException ex)
            {
                answer = Refuse(HttpStatusCode.BadRequest, ex.Message);
            }

            Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} {answer.Status}");

            var correlationId = request.Headers[CorrelationIdHeaderName];
            if (correlationId != null)
                response.Headers[CorrelationIdHeaderName] = correlationId;
            response.StatusCode = answer.Status;
            if (answer.Body != null)
            {
                var bytes = Encoding.UTF8.GetBytes(answer.Body);
                response.ContentType = "application/json";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }

            response.Close();
        }

        private (int, string) SignIn(JObject credentials)
        {
            var passcode = (string)credentials["TwoFactorPasscode"];

            if (!_users.TryGetValue((string)credentials["Username"] ?? "", out var user) || user[1] != (string)credentials["Password"])
                return Refuse(HttpStatusCode.Unauthorized, "Unknown user or wrong password");

            if (user.Length > 2 && string.IsNullOrEmpty(passcode))
                return (200, "{\"IsTwoFactorRequired\": true}");

            if (user.Length > 2 && passcode != user[2])
                return Refuse(HttpStatusCode.Unauthorized, "Wrong passcode");

            return IssueToken(DateTime.UtcNow.AddHours(8));
        }

        private (int, string) Refresh(string token)
        {
            if (token == null || !_tokens.TryGetValue(token, out var issued) || DateTime.UtcNow >= issued.AbsoluteExpirationDate)
                return Refuse(HttpStatusCode.Unauthorized, "Unknown token or sign-in expired");

            _tokens.Remove(token);
            return IssueToken(issued.AbsoluteExpirationDate);
        }

        private (int, string) IssueToken(DateTime absoluteExpirationDate)
        {
            var token = Guid.NewGuid().ToString("N");
            var expirationDate = DateTime.UtcNow + _tokenLifetime;
            _tokens[token] = (expirationDate, absoluteExpirationDate);

            return (200, JsonConvert.SerializeObject(new
            {
                AccessToken = token,
                TokenType = "Bearer",
                ExpirationDate = expirationDate,
                AbsoluteExpirationDate = absoluteExpirationDate,
                IsTwoFactorRequired = false
            }));
        }

        private (int, string) Api(string method, string path, string authorization, string body)
        {
            var token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!_tokens.TryGetValue(token, out var issued) || DateTime.UtcNow >= issued.ExpirationDate)
                return Refuse(HttpStatusCode.Unauthorized, "Missing, unknown or expired token");

            var found = _store.TryGetValue(path, out var stored);
            switch (method)
            {
                case "POST":
                case "PUT":
                    _store[path] = body;
                    return (200, body);
                case "GET":
                    return found ? (200, stored) : (404, null);
                case "PATCH":
                    if (!found)
                        return (404, null);
                    var merged = JObject.Parse(stored);
                    foreach (var field in JObject.Parse(body).Properties())
                        merged[field.Name] = field.Value;
                    return (200, _store[path] = merged.ToString(Formatting.None));
                case "DELETE":
                    return _store.Remove(path) ? (204, null) : (404, null);
                default:
                    return (405, null);
            }
        }

        private static (int, string) Refuse(HttpStatusCode status, string message)
            => ((int)status, JsonConvert.SerializeObject(new { Message = message }));
    }
}
