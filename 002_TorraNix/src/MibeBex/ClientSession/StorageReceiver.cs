/*
 * Keeps the remote device's total and available storage as text, fetched over the STORAGE channel.
 * UpdateData sends one request for each value. Each reply updates its field and notifies the
 * client's data update listeners.
 */
namespace TorraNix.MibeBex.ClientSession
{
    public class StorageReceiver : SocketReceiver
    {
        ClientService client;
        const string tag = "STORAGE";

        /// <summary>
        /// Shows loading until the first reply arrives.
        /// </summary>
        public string available = "loading";
        public string total = "loading";

        public StorageReceiver(ClientService client)
        {
            this.client = client;
            client.connectionManager.RegisterTaggedReceiver(tag, this);
        }

        public void UpdateData()
        {
            client.connectionManager.Write(tag, "total");
            client.connectionManager.Write(tag, "available");
        }

        public void onReceive(string message)
        {
            {
                string[] tokens = message.Split(',');
                // Commands are matched case-sensitively and unknown ones are ignored. A reply with
                // no value stores an empty string.
                string command = tokens[0];
                string value = (tokens.Length >= 2) ? tokens[1] : "";

                switch (command)
                {
                    case "total":
                        {
                            total = value;
                            client.CallOnDataUpdateListeners();
                            break;
                        }
                    case "available":
                        {
                            available = value;
                            client.CallOnDataUpdateListeners();
                            break;
                        }
                }
            }
        }
    }
}
