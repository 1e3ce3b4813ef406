/*
 * Tracks the device battery level and charging state from "BATTERY" messages. UpdateData requests
 * both values, and onReceive stores each reply and notifies the ClientService listeners.
 */
using System;

namespace TorraNix.MibeBex.ClientSession
{
    public class BatteryReceiver : SocketReceiver
    {
        public int level;
        public bool isCharging;

        ClientService client;
        const string tag = "BATTERY";

        public BatteryReceiver(ClientService client)
        {
            this.client = client;
            client.connectionManager.RegisterTaggedReceiver(tag, this);
        }

        public void UpdateData()
        {
            if (client != null)
            {
                client.connectionManager.Write(tag, "level");
                client.connectionManager.Write(tag, "isCharging");
            }
        }

        public void onReceive(string message)
        {
            string[] data = message.Split(',');
            // Messages with fewer than two comma-separated fields are dropped.
            if (data.Length >= 2)
            {
                string command = data[0];
                string arg0 = data[1];
                // The command is matched in lower case, so "isCharging" from UpdateData's replies
                // hits the "ischarging" case.
                switch (command.ToLower())
                {
                    case "level":
                        // A level that doesn't parse leaves the old value and triggers no listener
                        // call.
                        if (int.TryParse(arg0, out var value))
                        {
                            level = value;
                            client.CallOnDataUpdateListeners();
                        }
                        break;
                    case "ischarging":
                        // Only the exact, case-sensitive text "true" sets charging; any other
                        // value clears it.
                        isCharging = arg0 == "true";
                        client.CallOnDataUpdateListeners();
                        break;
                }
            }
        }
    }
}
