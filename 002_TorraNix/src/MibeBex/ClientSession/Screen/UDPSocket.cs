/*
 * Wraps one IPv4 UDP socket, used either as a bound receiver (Server) or as a connected sender
 * (Client), each with its own background thread. Server or Client must be called before
 * StartThread, because that call creates the thread StartThread runs. Send needs Client, which
 * creates the queue. The receive thread copies each datagram and hands it to the callback, and the
 * send thread drains a concurrent queue that any thread may fill.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TorraNix.MibeBex.ClientSession.Screen
{
    public class UDPSocket
    {
        Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        /// <summary>
        /// 131072 bytes, which is larger than the largest IPv4 UDP payload of 65,507 bytes, so any
        /// datagram fits.
        /// </summary>
        const int bufferSize = 1024 * 128;

        public Thread thread;
        public bool run;

        byte[] buffer;

        System.Action<byte[]> onReceive;

        private ConcurrentQueue<byte[]> writeQueue;

        public void Server(string address, int port, System.Action<byte[]> onReceive)
        {
            // Set before Bind, where it takes effect.
            socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.ReuseAddress, true);
            // IPAddress.Parse needs a literal address; a host name throws FormatException.
            socket.Bind(new IPEndPoint(IPAddress.Parse(address), port));
            buffer = new byte[bufferSize];
            thread = new Thread(ReceiveThread);
            thread.IsBackground = true;
            thread.Name = "UDP Receive Thread";
            this.onReceive = onReceive;
        }

        public void Client(string address, int port)
        {
            socket.Connect(IPAddress.Parse(address), port);
            thread = new Thread(SendThread);
            thread.IsBackground = true;
            thread.Name = "UDP Send Thread";
            writeQueue = new ConcurrentQueue<byte[]>();
        }

        public void Send(byte[] data)
        {
            // Past 1000 waiting items it only logs a warning, and the item is still queued.
            if(writeQueue.Count > 1000)
            {
                System.Console.WriteLine("Write Queue overloaded");
            }
            writeQueue.Enqueue(data);
        }

        public void StartThread()
        {
            run = true;
            thread.Start();
        }

        public void StopThread()
        {
            // Closing the socket makes a thread blocked in Receive throw. The loop then sees run
            // as false and exits, so Join returns.
            run = false;
            socket.Close();
            thread.Join();
        }

        void ReceiveThread()
        {
            while (run)
            {
                // Every exception is swallowed, including one thrown by the callback, and the loop
                // moves on to the next datagram.
                try
                {
                    int size = socket.Receive(buffer, buffer.Length, SocketFlags.None);
                    if (size > 0)
                    {
                        // The datagram is copied because buffer is reused by the next Receive.
                        byte[] data = new byte[size];
                        Buffer.BlockCopy(buffer, 0, data, 0, size);
                        onReceive?.Invoke(data);
                    }
                    Thread.Sleep(1);
                }
                catch { }
            }
        }

        void SendThread()
        {
            while (run)
            {
                byte[] data;
                // Drains the whole queue before checking run again.
                while (writeQueue.TryDequeue(out data))
                {
                    // StopThread closes the socket under a send that is under way.
                    try
                    {
                        socket.Send(data);
                    }
                    catch (ObjectDisposedException) { }
                    catch (SocketException) { }
                }
                Thread.Sleep(1);
            }
        }
    }


}
