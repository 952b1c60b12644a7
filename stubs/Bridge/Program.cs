/*
 * Starts the bridge stand-in (StandInBridge.cs) from the command line:
 *   dotnet run --project stubs/Bridge -- [--address 127.0.0.1] [--port 32100] [--push-port 32101]
 *       [--key <16 chars>] [--token <16 chars>] [--mac <12 hex>] [--travel-ms 3000] [--heartbeat-ms 30000]
 * Then reads commands from standard input: silent, resume, state, quit.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Stubs.Bridge
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Dictionary<string, string> a = new Dictionary<string, string>();
            for (int i = 0; i + 1 < args.Length; i += 2) a[args[i].TrimStart('-')] = args[i + 1];
            string Get(string name, string fallback) { return a.TryGetValue(name, out string v) ? v : fallback; }

            using (StandInBridge b = new StandInBridge(Get("address", "127.0.0.1"), int.Parse(Get("port", "32100"))))
            {
                b.pushPort = int.Parse(Get("push-port", "32101"));
                b.key = Get("key", b.key); b.token = Get("token", b.token); b.mac = Get("mac", b.mac);
                b.travelMs = int.Parse(Get("travel-ms", b.travelMs.ToString()));
                b.heartbeatMs = int.Parse(Get("heartbeat-ms", b.heartbeatMs.ToString()));
                b.onLog = Console.WriteLine;
                b.Start();
                Console.WriteLine("key " + b.key + ", token " + b.token + "; commands: silent, resume, state, quit");
                for (string line; (line = Console.ReadLine()) != null;)
                {
                    if (line == "quit") return 0;
                    if (line == "silent" || line == "resume") b.silent = line == "silent";
                    if (line == "state") foreach (StandInBridge.Motor m in b.motors)
                        Console.WriteLine(string.Format("{0} type {1} position {2:0} angle {3:0} top {4:0} bottom {5:0} favourite {6}", m.mac, m.deviceType, m.position, m.angle, m.top, m.bottom, m.favorite));
                }
                // With no console input, runs until it is stopped.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
