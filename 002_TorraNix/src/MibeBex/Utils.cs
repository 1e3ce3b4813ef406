/*
 * Looks up this machine's host name and returns the first IPv4 address in the order DNS lists
 * them, skipping IPv6 addresses and throwing when there is no IPv4 address.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;

namespace TorraNix.MibeBex
{
    public static class Utils
    {
        public static string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            for (int i = 0; i < host.AddressList.Length; i++)
            {
                IPAddress ip = host.AddressList[i];
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            throw new Exception("No network adapters with an IPv4 address in the system!");
        }
    }
}
