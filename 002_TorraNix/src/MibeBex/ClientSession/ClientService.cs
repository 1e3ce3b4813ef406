/*
 * Represents one device session. It builds a ClientConnectionManager for the token, registers
 * itself for connection changes, and creates the receivers, each of which registers itself with
 * that manager. Receivers call CallOnDataUpdateListeners after storing new data so that registered
 * UI callbacks can refresh. A connect triggers RequestUpdate, which polls the battery, apps and
 * storage receivers.
 */
using System.Collections.Generic;

namespace TorraNix.MibeBex.ClientSession
{
    public class ClientService : SocketOnConnectionChanged
    {
        public ConnectionToken token;
        public ClientConnectionManager connectionManager;
        public BatteryReceiver batteryReceiver;
        public AppsReceiver appsReceiver;
        public StorageReceiver storageReceiver;
        public FileReceiver fileReceiver;
        public ScreenReceiver screenReceiver;


        List<System.Action> onDataUpdateListeners;

        DebugReceiver debug;

        public ClientService(ConnectionToken token)
        {
            this.token = token;
            onDataUpdateListeners = new List<System.Action>();
            // Must be created before any receiver, because every receiver constructor registers
            // with connectionManager.
            connectionManager = new ClientConnectionManager(token, this);
            connectionManager.RegisterBroadcastReceiver(this);
            debug = new DebugReceiver(this);

            batteryReceiver = new BatteryReceiver(this);
            appsReceiver = new AppsReceiver(this);
            storageReceiver = new StorageReceiver(this);
            screenReceiver = new ScreenReceiver(this);
            fileReceiver = new FileReceiver(this);
        }

        /// <summary>
        /// A callback added twice is called twice per update, and Deregister removes only one copy.
        /// </summary>
        public void RegisterOnDataUpdateListener(System.Action onDataUpdate)
        {
            onDataUpdateListeners.Add(onDataUpdate);
        }

        public void DeregisterOnDataUpdateListener(System.Action onDataUpdate)
        {
            onDataUpdateListeners.Remove(onDataUpdate);
        }

        internal void CallOnDataUpdateListeners()
        {
            // Count is read on each pass, so a listener added during a call is called in the same
            // round.
            for (int i = 0; i < onDataUpdateListeners.Count; i++)
            {
                onDataUpdateListeners[i]();
            }
        }

        /// <summary>
        /// Screen and file data are not polled here; those receivers act only when asked.
        /// </summary>
        public void RequestUpdate()
        {
            batteryReceiver.UpdateData();
            appsReceiver.UpdateData();
            storageReceiver.UpdateData();
        }

        public void onDisconnect()
        {

        }

        /// <summary>
        /// Each new connection, including a reconnect, asks again for battery, apps and storage
        /// data.
        /// </summary>
        public void onConnect()
        {
            RequestUpdate();
        }
    }
}
