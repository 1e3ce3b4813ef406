using System;
using System.Collections.Generic;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.MibeBex
{
    /// <summary>
    /// Owns the link to the phone and hands each incoming "TAG|payload" line on: the payload to
    /// the receiver registered for its tag, the whole line to every broadcast receiver.
    /// </summary>
    public class ClientConnectionManager
    {
        public ConnectionToken token;

        private SSLClient client;
        /// <summary>
        /// Receivers may be registered on one thread while lines arrive on another, which is why
        /// each list is locked.
        /// </summary>
        private Dictionary<string, SocketReceiver> taggedReceivers = new Dictionary<string, SocketReceiver>();
        private List<SocketReceiver> broadcastReceivers = new List<SocketReceiver>();
        private List<SocketOnConnectionChanged> connectionReceivers = new List<SocketOnConnectionChanged>();
        private List<Action> onClose = new List<Action>();

        public ClientConnectionManager(ConnectionToken token, ClientService service)
        {
            this.token = token;
            client = new SSLClient(service, token, OnConnect, OnDisconnect, OnRead);
        }

        /// <summary>
        /// Starts connecting; called once the ClientService has registered its receivers.
        /// </summary>
        public void Start()
        {
            client.StartThreads();
        }

        public void Write(string tag, string message)
        {
            client.write(tag + "|" + message, false);
        }

        public void RegisterTaggedReceiver(string tag, SocketReceiver receiver)
        {
            lock (taggedReceivers)
            {
                // There is one receiver per tag. Registering a tag again replaces the earlier
                // receiver.
                taggedReceivers[tag] = receiver;
            }
        }

        public void RegisterBroadcastReceiver(SocketReceiver receiver)
        {
            lock (broadcastReceivers)
            {
                // This overload has no duplicate check, unlike the one below, so a receiver added
                // twice gets every line twice.
                broadcastReceivers.Add(receiver);
            }
        }

        /// <summary>
        /// A receiver registered while the link is up is told so at once.
        /// </summary>
        public void RegisterBroadcastReceiver(SocketOnConnectionChanged receiver)
        {
            lock (connectionReceivers)
            {
                if (!connectionReceivers.Contains(receiver))
                {
                    connectionReceivers.Add(receiver);
                }
            }
            if (client.connected)
            {
                receiver.onConnect();
            }
        }

        public void DeregisterReceiver(SocketOnConnectionChanged receiver)
        {
            lock (connectionReceivers)
            {
                connectionReceivers.Remove(receiver);
            }
        }

        public void RegisterOnClose(Action action)
        {
            lock (onClose)
            {
                onClose.Add(action);
            }
        }

        /// <summary>
        /// Ends the link's threads; with callOnClose the RegisterOnClose actions run.
        /// </summary>
        public void Stop(bool callOnClose)
        {
            client.run = false;
            if (callOnClose)
            {
                Action[] actions;
                lock (onClose)
                {
                    // Copied so the actions run outside the lock and can register another action
                    // without changing the list being walked.
                    actions = onClose.ToArray();
                }
                foreach (Action action in actions)
                {
                    action();
                }
            }
        }

        private void OnConnect()
        {
            SocketOnConnectionChanged[] receivers;
            lock (connectionReceivers)
            {
                // Same copy as above, so receivers can register or deregister while they are being
                // called.
                receivers = connectionReceivers.ToArray();
            }
            foreach (SocketOnConnectionChanged receiver in receivers)
            {
                receiver.onConnect();
            }
        }

        private void OnDisconnect()
        {
            SocketOnConnectionChanged[] receivers;
            lock (connectionReceivers)
            {
                receivers = connectionReceivers.ToArray();
            }
            foreach (SocketOnConnectionChanged receiver in receivers)
            {
                receiver.onDisconnect();
            }
        }

        /// <summary>
        /// One read can hold several lines, so each is handed on by itself.
        /// </summary>
        private void OnRead(string message)
        {
            // Empty lines are dropped and reach no receiver.
            foreach (string line in message.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                SocketReceiver[] receivers;
                lock (broadcastReceivers)
                {
                    receivers = broadcastReceivers.ToArray();
                }
                foreach (SocketReceiver receiver in receivers)
                {
                    receiver.onReceive(line);
                }

                // Only the first '|' splits, so the payload may hold more: "FILE|a|b" gives tag
                // "FILE" and payload "a|b". A line without '|' reaches the broadcast receivers
                // only.
                int separator = line.IndexOf('|');
                if (separator < 0)
                    continue;
                SocketReceiver tagged;
                lock (taggedReceivers)
                {
                    taggedReceivers.TryGetValue(line.Substring(0, separator), out tagged);
                }
                // A line whose tag has no receiver is dropped.
                tagged?.onReceive(line.Substring(separator + 1));
            }
        }
    }
}
