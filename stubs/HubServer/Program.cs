// Stand-in for the central API, the institutions' hubs and the CDN: starts HubServer on the
// loopback prefix and data folder given on the command line, and serves until Enter is pressed.
using System;

namespace HubServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: HubServer.exe <prefix, e.g. http://127.0.0.1:8765/> <data folder>");
                Environment.Exit(2);
            }

            using (var server = new HubServer(args[0], args[1]))
            {
                server.Start();
                Console.WriteLine("Serving " + args[0] + " from " + args[1] + "; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
