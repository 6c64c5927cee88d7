// Starts a stand-in from the command line; it serves until the process is stopped:
//   cyvitro PORT EMAIL PASSWORD SCHEMA
using System;
using System.Threading;

namespace ZalreTia.StandIns
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            StandInServer server;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "cyvitro" when args.Length == 5:
                    server = new CyviTroStandIn(int.Parse(args[1]), args[2], args[3], args[4]);
                    break;
                default:
                    Console.WriteLine("Usage: cyvitro PORT EMAIL PASSWORD SCHEMA");
                    return 1;
            }

            Console.WriteLine($"Listening on {server.Address}");
            using (server)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
