/*
 * Prints every broadcast message to the console, cutting messages longer than 100 characters down
 * to their first 100.
 */
using System;

namespace TorraNix.MibeBex.ClientSession
{
    public class DebugReceiver : SocketReceiver
    {
        ClientService client;

        public DebugReceiver(ClientService client)
        {
            this.client = client;
            client.connectionManager.RegisterBroadcastReceiver(this);
        }

        public void onReceive(string message)
        {
            if(message.Length > 100)
            {
                Console.WriteLine(message.Substring(0, 100));
            }
            else
            {
                Console.WriteLine(message);
            }
        }
    }
}
