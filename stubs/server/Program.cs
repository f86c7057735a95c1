// Stand-in for the game's server: `dotnet run --project stubs/server [--data DIR] [--version N]`.
using System;
using System.IO;
using System.Threading;

namespace StandInServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var data = Path.Combine(AppContext.BaseDirectory, "data");
            var version = LantaDor.Version.IntVersion;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data")
                    data = args[i + 1];
                else if (args[i] == "--version")
                    version = int.Parse(args[i + 1]);
            }

            using var server = Server.Start(data, version);
            Console.WriteLine($"Stand-in server: site {server.SiteAddress}, relay udp 127.0.0.1:{server.RelayPort}, log udp 127.0.0.1:{server.LogPort}. Ctrl+C stops it.");
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
        }
    }
}
