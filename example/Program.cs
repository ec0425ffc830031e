/*
 * A console program that signs in through CustomAuthV1HttpClient.CreateContainerAsync and then
 * calls the API with the container's client. When the container reports that a second factor is
 * required, it reads a passcode from the console and signs in again with the same credentials. It
 * then sends POST, GET, PATCH, PUT, DELETE and GET for items/1 in that order and prints each
 * result. The token endpoint and the API base address are both built from the first argument: a
 * prefix P gives P + "token" and P + "api/". ConsoleLoggingWrapper receives the library's log
 * entries and prints each one on its own line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Automate.HttpClients.CustomAuthV1HttpClient;
using Automate.HttpClients.Logging;

namespace Example
{
    /// <summary>
    /// The caller's part: writes each entry as one line, the level and then the key=value pairs.
    /// </summary>
    public class ConsoleLoggingWrapper : ILoggingWrapper
    {
        public void LogInformation(IDictionary<string, string> keyValuePairs) => Write("Information", keyValuePairs);

        public void LogWarning(IDictionary<string, string> keyValuePairs) => Write("Warning", keyValuePairs);

        public void LogError(IDictionary<string, string> keyValuePairs) => Write("Error", keyValuePairs);

        /// <summary>
        /// Only the exception's message goes into the level text; its type and stack trace are not
        /// printed.
        /// </summary>
        public void LogException<TException>(TException exception, IDictionary<string, string> keyValuePairs) where TException : Exception
            => Write($"Exception ({exception.Message})", keyValuePairs);

        /// <summary>
        /// Pairs are joined with single spaces in the dictionary's enumeration order, so
        /// Write("Warning", {A=1, B=2}) prints "Warning A=1 B=2". An empty dictionary leaves a
        /// trailing space after the level.
        /// </summary>
        private static void Write(string level, IDictionary<string, string> keyValuePairs)
            => Console.WriteLine($"{level} {string.Join(" ", keyValuePairs.Select(pair => $"{pair.Key}={pair.Value}"))}");
    }

    public static class Program
    {
        /// <summary>
        /// dotnet run --project example -- &lt;server prefix&gt; &lt;user&gt; &lt;password&gt; [passcode]
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // The passcode is optional, so three arguments are the minimum. With fewer, the
            // program exits with code 2, which keeps a usage error apart from a sign-in failure
            // (code 1).
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: <server prefix> <user> <password> [passcode]");
                return 2;
            }

            var prefix = args[0];
            // This is null when no fourth argument is given, so the first sign-in is attempted
            // without a passcode.
            var passcode = args.Length > 3 ? args[3] : null;
            var wrapper = new ConsoleLoggingWrapper();

            HttpClientResultContainer container;
            try
            {
                // The first argument is used as a plain string prefix, so it must end with a slash
                // for "token" and "api/" to form proper paths.
                container = await CustomAuthV1HttpClient.CreateContainerAsync($"{prefix}token", args[1], args[2], passcode, $"{prefix}api/", wrapper);
                // On a second-factor request, the same user and password are sent again, now with
                // the passcode typed at the console.
                if (container.TwoFactorRequired)
                {
                    Console.Write("Passcode: ");
                    passcode = Console.ReadLine();
                    container = await CustomAuthV1HttpClient.CreateContainerAsync($"{prefix}token", args[1], args[2], passcode, $"{prefix}api/", wrapper);
                }
            }
            catch (Exception ex)
            {
                // Any exception from either sign-in attempt ends the program here with exit code
                // 1.
                Console.WriteLine($"Sign-in failed: {ex.Message}");
                return 1;
            }

            // The O format prints the date in round-trip ISO 8601 form.
            Console.WriteLine($"Signed in; the sign-in expires at {container.AbsoluteExpirationDate:O}");
            var client = container.Client;

            // The calls run one after another, so each one sees the server state the previous one
            // left. The final GET therefore shows how the server answers for a deleted item.
            await Print("POST items/1", client.PostAsync("items/1", new { Name = "First", Size = 1 }));
            // This call is printed as is, without a status code, unlike the others, which go
            // through Print.
            Console.WriteLine($"GetStringAsync items/1: {await client.GetStringAsync("items/1")}");
            await Print("PATCH items/1", client.PatchAsync("items/1", new { Size = 2 }));
            await Print("PUT items/1", client.PutAsync("items/1", new { Name = "Second", Size = 3 }));
            await Print("DELETE items/1", client.DeleteAsync("items/1"));
            await Print("GET items/1", client.GetAsync("items/1"));
            return 0;
        }

        /// <summary>
        /// Awaits the request that is already running, then prints the label, the numeric status,
        /// its enum name and the body. For example, an empty 204 body gives "DELETE items/1: 204
        /// NoContent " with a trailing space.
        /// </summary>
        private static async Task Print(string call, Task<HttpResponseMessage> sending)
        {
            var response = await sending;
            Console.WriteLine($"{call}: {(int)response.StatusCode} {response.StatusCode} {await response.Content.ReadAsStringAsync()}");
        }
    }
}
