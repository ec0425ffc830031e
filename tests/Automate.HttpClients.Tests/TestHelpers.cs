/*
 * Test helpers. StandInServer runs a SignInServer on a localhost port and exposes the token and
 * API addresses built from its prefix. RecordingLoggingWrapper keeps every entry the library logs,
 * together with its level, so tests can inspect them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using Automate.HttpClients.Logging;
using Stubs;

namespace Automate.HttpClients.Tests
{
    /// <summary>
    /// The stand-in sign-in and API server on a free port of localhost, with the users demo:secret
    /// and twofactor:secret:246810.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        private readonly SignInServer _server;

        /// <summary>
        /// The port is chosen once, when the instance is created, so TokenEndpoint and ApiAddress
        /// match the prefix the server listens on.
        /// </summary>
        public string Prefix { get; } = $"http://localhost:{FreePort()}/";
        public string TokenEndpoint => Prefix + "token";
        public string ApiAddress => Prefix + "api/";

        /// <summary>
        /// The default 300-second token lifetime keeps tokens valid through an ordinary test; the
        /// refresh test passes 1 instead.
        /// </summary>
        public StandInServer(int tokenLifetimeSeconds = 300)
        {
            _server = new SignInServer(Prefix, tokenLifetimeSeconds, "demo:secret", "twofactor:secret:246810");
            _server.Start();
        }

        /// <summary>
        /// Port 0 lets the system pick an unused port, which is read and then released. Another
        /// process can take it before the caller binds it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose() => _server.Dispose();
    }

    /// <summary>
    /// The caller's logging sink, keeping every entry with its level.
    /// </summary>
    public sealed class RecordingLoggingWrapper : ILoggingWrapper
    {
        /// <summary>
        /// Entries stay in the order they were recorded, so tests can read them by index.
        /// </summary>
        public List<(string Level, IDictionary<string, string> Entry)> Entries { get; } = new List<(string, IDictionary<string, string>)>();

        public void LogInformation(IDictionary<string, string> keyValuePairs) => Record("Information", keyValuePairs);

        public void LogWarning(IDictionary<string, string> keyValuePairs) => Record("Warning", keyValuePairs);

        public void LogError(IDictionary<string, string> keyValuePairs) => Record("Error", keyValuePairs);

        /// <summary>
        /// Only the level and the pairs are kept, not the exception.
        /// </summary>
        public void LogException<TException>(TException exception, IDictionary<string, string> keyValuePairs) where TException : Exception
            => Record("Exception", keyValuePairs);

        private void Record(string level, IDictionary<string, string> keyValuePairs)
        {
            // List<T> is not built for concurrent adds, so each add takes a lock on the list
            // itself.
            lock (Entries)
                Entries.Add((level, keyValuePairs));
        }
    }
}
