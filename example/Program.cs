/*
 * Entry point: reads optional mod names after --with and rejects unknown ones with exit code 2. It
 * then prints the host's startup log, and echoes and runs each input line until standard input
 * ends.
 */
using System;
using System.Linq;

namespace Example
{
    public static class Program
    {
        /// <summary>dotnet run --project example -- [--with seneal-ui,seneal-api,epicloot,pov]; commands from standard input.</summary>
        public static int Main(string[] args)
        {
            var with = new string[0];
            int at = Array.IndexOf(args, "--with");
            // A --with with no following value is ignored; names are comma separated, e.g. --with
            // epicloot,pov.
            if (at >= 0 && at + 1 < args.Length) with = args[at + 1].Split(',', StringSplitOptions.RemoveEmptyEntries);
            var unknown = with.Where(m => !Host.OptionalMods.ContainsKey(m)).ToList();
            if (unknown.Count > 0)
            {
                Console.Error.WriteLine($"unknown mod {string.Join(", ", unknown)}; known: {string.Join(", ", Host.OptionalMods.Keys)}");
                return 2;
            }
            var host = new Host(with);
            Console.Write(host.Started);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine("> " + line);
                Console.Write(host.Run(line));
            }
            return 0;
        }
    }
}
