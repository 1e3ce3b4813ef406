// Plain stand-in for the phone app that TorraNix's phone tab connects to; the phone itself cannot be
// had here. Start it, then enter one of the printed addresses in TorraNix's phone tab.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PhoneStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5555;
            string storage = null;
            string apps = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--storage": storage = args[i + 1]; break;
                    case "--apps": apps = args[i + 1]; break;
                }
            }
            if (storage == null)
            {
                Console.WriteLine("usage: PhoneStandIn --storage <folder> [--port <port>] [--apps <folder of PNG icons>]");
                return 1;
            }

            port = new PhoneServer(storage, apps).Start(port);
            Console.WriteLine("Phone stand-in serving " + storage + "; connect TorraNix to one of:");
            foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()).Append(IPAddress.Loopback).Distinct())
            {
                if (address.AddressFamily == AddressFamily.InterNetwork)
                    Console.WriteLine("  " + address + ":" + port);
            }
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
