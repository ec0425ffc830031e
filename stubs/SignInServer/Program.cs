// Starts the stand-in sign-in and API server (see SignInServer.cs) from the command line.
using System;
using System.Linq;
using System.Threading;

namespace Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: <prefix> <token lifetime in seconds> <user:password[:passcode]>...");
                return 2;
            }

            using (var server = new SignInServer(args[0], int.Parse(args[1]), args.Skip(2).ToArray()))
            {
                server.Start();
                Console.WriteLine($"Listening on {args[0]}");
                Thread.Sleep(Timeout.Infinite);
            }

            return 0;
        }
    }
}
