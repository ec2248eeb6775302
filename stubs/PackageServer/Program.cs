/*
 * A stand-in for the package server, for local runs and tests. Command line:
 *   PORT FOLDER [--token TOKEN:NAME:EMAIL]...
 * It listens on http://127.0.0.1:PORT/ and keeps pushed packages in FOLDER until Ctrl+C.
 */
using System;
using System.Collections.Generic;

namespace Yak.Stubs
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: PORT FOLDER [--token TOKEN:NAME:EMAIL]...");
                return 2;
            }
            var tokens = new Dictionary<string, User>();
            for (int i = 2; i < args.Length; i += 2)
            {
                var parts = i + 1 < args.Length ? args[i + 1].Split(':') : new string[0];
                if (args[i] != "--token" || parts.Length < 3)
                {
                    Console.Error.WriteLine("bad argument: " + string.Join(" ", args, i, args.Length - i));
                    return 2;
                }
                tokens[parts[0]] = new User { Name = string.Join(":", parts, 1, parts.Length - 2), Email = parts[parts.Length - 1] };
            }

            using (var server = new PackageServer(args[1], tokens).Start(port))
            {
                Console.WriteLine("Package server on " + server.BaseAddress + ", folder " + args[1] + "; Ctrl+C stops it.");
                server.WaitForShutdown();
            }
            return 0;
        }
    }
}
