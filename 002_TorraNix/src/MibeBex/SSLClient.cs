/*
 * Keeps a TLS connection to the host and port in the token, using two background threads that
 * StartThreads must launch after construction. The read thread connects and passes complete
 * newline-ended UTF-8 text to onRead. After each drop it reconnects, and after too many
 * consecutive failures it stops trying and calls Stop on the connection manager instead. The write
 * thread drains a queue of outgoing strings. Connected and Disconnected set the shared connected
 * flag and fire the callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.MibeBex
{
    public class SSLClient
    {
        ConnectionToken token;
        /// <summary>
        /// Limit on consecutive failed connects; the counter resets after every successful connect.
        /// </summary>
        int maxReconnectAttempts = 20;
        int currentReconnectAttempts = 0;

        Thread clientReadThread;
        Thread clientWriteThread;
        TcpClient client;
        SslStream sslStream;
        ClientService manager;
        Action onConnect;
        Action onDisconnect;
        Action<string> onRead;
        ConcurrentQueue<string> writeQueue;

        public bool connected;
        public bool run = true;
        bool doDisconnectOnTimeout;
        bool pauseHeartBeat = true;

        public SSLClient(ClientService manager, ConnectionToken token, Action onConnect, Action onDisconnect, Action<string> onRead)
        {
            this.token = token;
            this.manager = manager;
            this.onConnect = onConnect;
            this.onDisconnect = onDisconnect;
            this.onRead = onRead;

            writeQueue = new ConcurrentQueue<string>();
            clientReadThread = new Thread(ReadThread);
            clientReadThread.IsBackground = true;
            clientReadThread.Name = "MibeBex::ClientReadThread";
            clientWriteThread = new Thread(WriteThread);
            clientWriteThread.IsBackground = true;
            clientWriteThread.Name = "MibeBex::ClientWriteThread";
        }

        public void StartThreads()
        {
            clientReadThread.Start();
            clientWriteThread.Start();
        }

        /// <summary>
        /// With skipQueue the write happens on the caller's thread, and any exception goes to the
        /// caller. Otherwise the message is queued; above 1000 waiting messages a warning is
        /// logged, but the message is still added.
        /// </summary>
        public void write(string message, bool skipQueue)
        {
            if (skipQueue)
            {
                writeMessage(message);
            }
            else
            {
                if (writeQueue.Count > 1000)
                {
                    Console.WriteLine("Write Queue overloaded");
                }
                writeQueue.Enqueue(message);
            }
        }

        private void Connected()
        {
            connected = true;
            onConnect?.Invoke();
        }

        /// <summary>
        /// Reached from failed connects, read errors, end of stream and write errors, so it can run
        /// on either thread.
        /// </summary>
        private void Disconnected()
        {
            Console.WriteLine("Disconnected from Delphin @ " + token.ToString());
            if (client != null)
            {
                client.Close();
            }
            connected = false;
            onDisconnect?.Invoke();
        }

        void HeartBeatThread()
        {
            while (run)
            {
                if (connected)
                {
                    if (!pauseHeartBeat)
                    {
                        write("PING|", false);
                        if (!doDisconnectOnTimeout)
                        {
                            token.updateTimeoutTime();
                            doDisconnectOnTimeout = true;
                        }

                        if (token.TimedOutDisconnect())
                            connected = false;
                    }
                    Thread.Sleep(1000);
                }
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// A successful connect resets the counter and blocks in readLoop until the connection
        /// drops. Attempts 0 through 20 are allowed, so the 21st consecutive failure moves the loop
        /// to the Stop(true) branch.
        /// </summary>
        private void ReadThread()
        {
            while (run)
            {
                if (currentReconnectAttempts <= maxReconnectAttempts)
                {
                    bool started = StartClient();
                    if (started)
                    {
                        currentReconnectAttempts = 0;
                        readLoop();
                    }
                    else
                    {
                        currentReconnectAttempts++;
                        Thread.Sleep(250);
                    }
                }
                else
                {
                    manager.connectionManager.Stop(true);
                }
            }
        }

        /// <summary>
        /// A failed write triggers Disconnected, and the loop moves on to the next queued message.
        /// </summary>
        void WriteThread()
        {
            while (run)
            {
                while (writeQueue.TryDequeue(out string message))
                {
                    try
                    {
                        writeMessage(message);
                    }
                    catch
                    {
                        Disconnected();
                    }
                }
                Thread.Sleep(1);
            }
        }

        bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// token.ip serves as both the address and the TLS target host name.
        /// </summary>
        bool StartClient()
        {
            try
            {
                client = new TcpClient(token.ip, token.port);
                sslStream = new SslStream(client.GetStream(), false, ValidateServerCertificate, null);
                sslStream.AuthenticateAsClient(token.ip);
            }
            catch (Exception e)
            {
                Console.WriteLine("Connection failed - closing the connection.\n" + e.ToString());
                Disconnected();
                return false;
            }
            Console.WriteLine("Connected to Delphin @ " + token.ToString());
            // Partial text and half-decoded characters from the previous connection are dropped
            // before Connected fires, so they can't be joined to new data.
            messageData.Clear();
            decoder.Reset();
            Connected();
            return true;
        }

        void writeMessage(string message)
        {
            // Each message ends with a newline, the same delimiter ReadMessage splits on.
            byte[] bytes = Encoding.UTF8.GetBytes(message + "\n");
            sslStream.Write(bytes);
            sslStream.Flush();
        }

        void readLoop()
        {
            while (run)
            {
                string message = "";
                try
                {
                    message = ReadMessage();
                }
                catch
                {
                    Disconnected();
                    break;
                }

                // An empty result means the stream ended without a complete line, which is handled
                // as a disconnect.
                if (message != "")
                {
                    onRead?.Invoke(message);
                }
                else
                {
                    Disconnected();
                    break;
                }
            Thread.Sleep(1);
            }
        }

        // A read can end inside a line (or a character); the rest waits here for the next read.
        StringBuilder messageData = new StringBuilder();
        Decoder decoder = Encoding.UTF8.GetDecoder();

        /// <summary>
        /// Reads until the buffered text holds a newline or Read returns 0. The decoder carries a
        /// multi-byte character split across reads. All complete lines are returned together and
        /// the rest is kept: buffered "a\nb\nc" returns "a\nb" and keeps "c". If the stream ends
        /// with no newline, it returns "" and leaves the partial text in place.
        /// </summary>
        string ReadMessage()
        {
            byte[] buffer = new byte[8192];
            int bytes = -1;
            do
            {
                bytes = sslStream.Read(buffer, 0, buffer.Length);

                char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                decoder.GetChars(buffer, 0, bytes, chars, 0);
                messageData.Append(chars);
            } while (messageData.ToString().IndexOf("\n") == -1 && bytes != 0);
            string lines = messageData.ToString();
            int end = lines.LastIndexOf('\n') + 1;
            messageData.Remove(0, end);
            return lines.Substring(0, end).TrimEnd('\n');
        }
    }
}
