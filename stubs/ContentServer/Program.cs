// Stand-in for the product's content server, which can't be had here: the console program.
//   mono ContentServer.exe [port] [--seed seed.json] [--address 127.0.0.1]
// The port defaults to 80: most CommService calls build their URL with UriBuilder.Port = -1, which
// drops any other port, so the program (and a test) reaches the stand-in only on port 80.
using System;
using System.Threading;

namespace ContentServer
{
    static class Program
    {
        static int Main(string[] args)
        {
            int port = 80;
            string seed = null;
            string address = "127.0.0.1";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--seed" && i + 1 < args.Length)
                {
                    seed = args[++i];
                }
                else if (args[i] == "--address" && i + 1 < args.Length)
                {
                    address = args[++i];
                }
                else if (!int.TryParse(args[i], out port))
                {
                    Console.Error.WriteLine("usage: ContentServer.exe [port] [--seed seed.json] [--address 127.0.0.1]");
                    return 2;
                }
            }
            var server = seed == null ? new Server() : Server.FromSeedFile(seed);
            server.Start(address, port);
            Console.WriteLine("content server stand-in on " + server.Url + Server.ApiRoot + " (seed: " + (seed ?? "default") + ")");
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
