// Starts a stand-in from the command line; it serves until the process is stopped:
//   cyvitro PORT EMAIL PASSWORD SCHEMA
//   websupervisor PORT APPID SECRET ROWS.json   (ROWS.json: {"callTracker": [...], "agentTracker": [...]})
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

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
                case "websupervisor" when args.Length == 5:
                    JObject rows = JObject.Parse(File.ReadAllText(args[4]));
                    server = new WebsupervisorStandIn(int.Parse(args[1]), args[2], args[3],
                        rows["callTracker"].ToObject<List<JObject>>(), rows["agentTracker"].ToObject<List<JObject>>());
                    break;
                default:
                    Console.WriteLine("Usage: cyvitro PORT EMAIL PASSWORD SCHEMA | websupervisor PORT APPID SECRET ROWS.json");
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
