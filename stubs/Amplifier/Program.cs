// Command line of the amplifier stand-in: starts it, then sets status fields from each line typed
// on standard input, such as "state=TRANSMIT_A fwd=60 peakfwd=61 swr=20" or "error=HIGH_SWR".
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Amplifier
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                ["-port"] = "9008", ["-serial"] = "0001-0001-0001", ["-nickname"] = "", ["-version"] = "1.0.0",
                ["-auth"] = "", ["-announce"] = "127.0.0.1:9008"
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (!options.ContainsKey(args[i]))
                {
                    Console.WriteLine("Options: " + string.Join(" ", options.Keys) + " (each followed by its value)");
                    return;
                }
                options[args[i]] = args[i + 1];
            }

            var announce = options["-announce"].Split(':');
            var amplifier = new Amplifier(int.Parse(options["-port"]), options["-serial"], options["-nickname"],
                options["-version"], options["-auth"], new IPEndPoint(IPAddress.Parse(announce[0]), int.Parse(announce[1])));
            amplifier.Start();
            Console.WriteLine("Amplifier stand-in on 127.0.0.1:{0}, serial {1}, firmware {2}", amplifier.Port, amplifier.Serial, amplifier.Version);

            string line;
            while ((line = Console.ReadLine()) != null)
                amplifier.Set(line);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
