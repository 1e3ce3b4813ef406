/*
 * Drives a remote screen session over the SCREEN channel of the client's connection manager and
 * over UDP links for frames and touches. SetResolution sends a resolution request. A
 * resolution,set reply makes StartVideo pick a local UDP port and register a connection listener
 * whose onConnect writes START with that receive endpoint. The start reply, carrying the touch
 * endpoint and the key, then builds the shared EncryptionManager, the ScreenReceiveServer and the
 * TouchSendClient. Received frames land in latestImage with imageUpdated raised so a reader can
 * poll for them.
 */
using System;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TorraNix.MibeBex.ClientSession.Screen;
using TorraNix.Utils;

namespace TorraNix.MibeBex.ClientSession
{
    public class ScreenReceiver : SocketReceiver
    {
        /// <summary>
        /// StartVideo registers this as a broadcast receiver. Each onConnect it receives asks the
        /// remote side to stream to screenReceiveToken.
        /// </summary>
        private class OnConnectionChangedScreen : SocketOnConnectionChanged
        {
            ClientService client;
            ConnectionToken screenReceiveToken;

            public OnConnectionChangedScreen(ClientService client, ConnectionToken screenReceiveToken)
            {
                this.client = client;
                this.screenReceiveToken = screenReceiveToken;
            }

            public void onDisconnect()
            {
            }
            public void onConnect()
            {
                System.Console.WriteLine("Screen On Connect");
                // The message is START followed by the token's string form.
                client.connectionManager.Write(tag, "START," + screenReceiveToken.ToString());
            }

        }

        ClientService client;
        const string tag = "SCREEN";

        private int width;
        private int height;
        /// <summary>
        /// SetResolution sets starting, and only a start reply with a parsable token clears it.
        /// stopVideo sets stopping, and a stop reply or its timeout clears it. While either flag is
        /// set, SetResolution and stopVideo do nothing.
        /// </summary>
        private bool starting;
        private bool stopping;
        private ConnectionToken touchSendToken;
        private ConnectionToken screenReceiveToken;

        public EncryptionManager encryptionManager;

        private ScreenReceiveServer screenServer;
        private TouchSendClient touchClient;

        private OnConnectionChangedScreen onConnectionChangedScreen;

        public string stats;
        /// <summary>
        /// Written from the UDP receive thread; it may be null after a frame that failed to
        /// decrypt.
        /// </summary>
        public BitmapImage? latestImage;
        public bool imageUpdated;
        public AveragingTimer timer;

        public ScreenReceiver(ClientService client)
        {
            this.client = client;
            client.connectionManager.RegisterTaggedReceiver(tag, this);
            timer = new AveragingTimer(4 * 30);
        }

        public void onReceive(string message)
        {
            {
                // Fields are comma-separated, and any that are missing stay empty. Only the
                // command is lower-cased, so arguments keep their case.
                string[] tokens = message.Split(',');
                string command = "";
                string arg1 = "";
                string arg2 = "";
                string arg3 = "";
                string arg4 = "";

                if (tokens.Length > 0)
                    command = tokens[0].ToLower();

                if (tokens.Length > 1)
                    arg1 = tokens[1];

                if (tokens.Length > 2)
                    arg2 = tokens[2];

                if (tokens.Length > 3)
                    arg3 = tokens[3];

                if (tokens.Length > 4)
                    arg4 = tokens[4];

                switch (command)
                {
                    case "resolution":
                        {
                            // A resolution,set reply triggers StartVideo; other resolution replies
                            // are ignored.
                            if (arg1 == "set")
                            {
                                StartVideo();
                            }
                            break;
                        }
                    case "start":
                        {
                            System.Console.WriteLine(message);
                            // arg2, arg3 and arg4 must all be non-empty. arg2 must also parse as a
                            // ConnectionToken, and arg3 holds the key.
                            if (arg2 != "" && arg3 != "" && arg4 != "")
                            {
                                ConnectionToken? token = ConnectionToken.FromString(arg2);
                                if (token != null)
                                {
                                    // The key is loaded first because the server and client below
                                    // are built with encryptionManager.
                                    LoadSecretKey(arg3, arg4);
                                    touchSendToken = token;

                                    System.Console.WriteLine("Starting screen server");

                                    // The server and client are built only once. A later start
                                    // reply changes the shared key and the touchSendToken field,
                                    // but the running objects keep the endpoints they were built
                                    // with.
                                    if (screenServer == null)
                                    {
                                        screenServer = new ScreenReceiveServer(screenReceiveToken, encryptionManager);
                                        screenServer.setFrameCallback(frameCallback);
                                        screenServer.start();
                                    }
                                    if (touchClient == null)
                                    {
                                        touchClient = new TouchSendClient(touchSendToken, encryptionManager);
                                        touchClient.Start();
                                    }

                                    starting = false;
                                }
                            }
                            break;
                        }
                    case "stop":
                        {
                            stopping = false;
                            break;
                        }
                    case "stats":
                        {
                            // Only the text up to the next comma is kept.
                            stats = arg1;
                            break;
                        }
                }
            }
        }

        private void LoadSecretKey(string key, string iv)
        {
            System.Console.WriteLine("Load Secret");
            // The key arrives as URL-safe base64 that may lack padding.
            byte[]? bytes = Utils.javaBase64toCSharpBytes(key);
            // The first call creates the manager, and later calls replace its key in place. The
            // server and client already holding this instance then use the new key.
            if (encryptionManager == null)
            {
                encryptionManager = new EncryptionManager(bytes);
            }
            else
            {
                encryptionManager.updateSecret(bytes);
            }
        }

        private void StartVideo()
        {
            System.Console.WriteLine("Start Video");
            // The port is chosen once and kept for later StartVideo calls.
            if (screenReceiveToken == null)
            {
                Random rnd = new Random();
                // Next(16381) yields 0 to 16380, so the port falls in 49153 to 65533.
                int port = rnd.Next(16381) + 49153;
                // Redraws while the draw equals the main connection's port, up to 100 times; a
                // draw made in the last pass is kept without a check.
                for (int i = 0; i < 100; i++)
                {
                    if(port != client.connectionManager.token.port)
                    {
                        break;
                    }
                    port = rnd.Next(16381) + 49153;
                }

                screenReceiveToken = new ConnectionToken(port);
            }

            // The previous listener is removed first, so only one listener sends START on each
            // connect.
            if (onConnectionChangedScreen != null)
            {
                client.connectionManager.DeregisterReceiver(onConnectionChangedScreen);
            }
            onConnectionChangedScreen = new OnConnectionChangedScreen(client, screenReceiveToken);
            client.connectionManager.RegisterBroadcastReceiver(onConnectionChangedScreen);
        }

        public void stopVideo()
        {
            if (!stopping && !starting)
            {
                stopping = true;
                // Deregistered before STOP is sent, so a reconnect does not send START again.
                client.connectionManager.DeregisterReceiver(onConnectionChangedScreen);
                client.connectionManager.Write(tag, "STOP");
                // Waits for the stop reply for at most 1000 sleeps of at least 1 ms each; stopping
                // is cleared afterwards either way.
                for (int i = 0; i < 1000; i++)
                {
                    System.Threading.Thread.Sleep(1);
                    if (!stopping)
                    {
                        break;
                    }
                }
                stopping = false;
            }

        }

        public void SetResolution(int width, int height)
        {
            if (!starting && !stopping)
            {

                this.width = width;
                this.height = height;

                // Blocks further resolution and stop requests until a start reply clears it.
                starting = true;
                System.Console.WriteLine("Requesting Resolution: [" + width + ", " + height + "]");
                // For example, SetResolution(1080, 1920) sends resolution,1080,1920.
                client.connectionManager.Write(tag, "resolution," + width + "," + height);
            }
        }

        private void frameCallback(BitmapImage received)
        {
            // Runs on the UDP receive thread, once per datagram.
            timer.Sample();
            latestImage = received;
            imageUpdated = true;
        }

        public void writeTouch(int x, int y, TouchType touch)
        {
            // Touches made before the start reply are dropped, because the client does not exist
            // yet.
            if (touchClient != null)
            {
                touchClient.writeTouch(x, y, touch);
            }
        }

        public void pressBack()
        {
            client.connectionManager.Write(tag, "PRESS,back");
        }

        public void pressHome()
        {
            client.connectionManager.Write(tag, "PRESS,home");
        }

        public void pressPower()
        {
            client.connectionManager.Write(tag, "PRESS,power");
        }

        public void pressScrollUp(int x, int y)
        {
            // x and y are joined with '!' so the point stays inside the single comma-separated
            // field after PRESS. For example, pressScrollUp(10, 20) sends PRESS,scrollup!10!20.
            client.connectionManager.Write(tag, "PRESS,scrollup!" + x + "!" + y);
        }

        public void pressScrollDown(int x, int y)
        {
            client.connectionManager.Write(tag, "PRESS,scrolldown!" + x + "!" + y);
        }

        public void pressEnter()
        {
            client.connectionManager.Write(tag, "PRESS,enter");
        }

        public void pressBackspace()
        {
            client.connectionManager.Write(tag, "PRESS,backspace");
        }

        public void pressTab()
        {
            client.connectionManager.Write(tag, "PRESS,tab");
        }

        public void pressKey(Key key)
        {
            // The key is mapped through the current keyboard layout and modifier state. A key that
            // yields no character gives '\0'.
            char c = Utils.GetCharFromKey(key);
            // Space is listed separately because it is neither a letter, digit, punctuation mark
            // nor symbol. Control characters and '\0' are logged and not sent.
            if (char.IsLetterOrDigit(c) || char.IsPunctuation(c) || char.IsSymbol(c) || c == ' ')
            {
                // Sent as the decimal character code, so 'a' becomes KEY,97.
                client.connectionManager.Write(tag, "KEY," + (int)c);
            }
            else
            {
                System.Console.WriteLine("cannot print: " + c);
            }
        }
    }
}
