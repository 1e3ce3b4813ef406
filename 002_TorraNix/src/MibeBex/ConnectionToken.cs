using System;
using System.Net;

namespace TorraNix.MibeBex
{
    /// <summary>
    /// An address and port of one end of a link, written "ip:port" when sent to the phone.
    /// </summary>
    public class ConnectionToken
    {
        /// <summary>
        /// How long the link may stay silent after updateTimeoutTime before it counts as lost.
        /// </summary>
        private const long timeoutMilliseconds = 10000;

        public string ip;
        public int port;
        private long timeoutTime;

        public ConnectionToken(string ip, int port)
        {
            this.ip = ip;
            this.port = port;
        }

        /// <summary>
        /// A token for this PC on the given port.
        /// </summary>
        public ConnectionToken(int port) : this(Utils.GetLocalIPAddress(), port)
        {
        }

        public override string ToString()
        {
            return ip + ":" + port;
        }

        /// <summary>
        /// Reads "ip:port"; null when the text is not an IP address and a port.
        /// </summary>
        public static ConnectionToken FromString(string text)
        {
            int separator = text == null ? -1 : text.LastIndexOf(':');
            if (separator > 0 && IPAddress.TryParse(text.Substring(0, separator), out IPAddress address)
                && int.TryParse(text.Substring(separator + 1), out int port) && port > 0 && port <= IPEndPoint.MaxPort)
            {
                return new ConnectionToken(address.ToString(), port);
            }
            return null;
        }

        public void updateTimeoutTime()
        {
            timeoutTime = Environment.TickCount64 + timeoutMilliseconds;
        }

        public bool TimedOutDisconnect()
        {
            return Environment.TickCount64 > timeoutTime;
        }
    }
}
