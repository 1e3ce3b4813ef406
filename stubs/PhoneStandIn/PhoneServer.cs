// Plain stand-in for the phone app that TorraNix's phone companion talks to. It speaks the client's
// protocol over TLS with a self-signed certificate made at start-up: a given folder is the phone's
// storage, the PNG files of another folder are its apps, the battery is a fixed value and the
// screen is a placeholder picture sent as encrypted UDP frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PhoneStandIn
{
    public class PhoneServer
    {
        private readonly string storage;
        private readonly string[] apps;
        private X509Certificate2 certificate;
        private TcpListener listener;

        public PhoneServer(string storageFolder, string appsFolder)
        {
            storage = Path.TrimEndingDirectorySeparator(Path.GetFullPath(storageFolder));
            apps = appsFolder == null ? new string[0] : Directory.GetFiles(appsFolder, "*.png").OrderBy(f => f).ToArray();
        }

        /// <summary>
        /// Listens on the given port (0 picks a free one) and returns the port.
        /// </summary>
        public int Start(int port)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=Phone stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
                }
            }
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                new Thread(() => new Session(this, client).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// One connected PC.
        /// </summary>
        private class Session
        {
            private readonly PhoneServer server;
            private readonly TcpClient client;
            private readonly object writeLock = new object();
            private SslStream stream;

            private List<string> downloads = new List<string>();
            private string uploadFolder;
            private string[] uploads = new string[0];

            private AesGcm aes;
            private UdpClient touchReceiver;
            private volatile bool screenOn;

            public Session(PhoneServer server, TcpClient client)
            {
                this.server = server;
                this.client = client;
            }

            public void Run()
            {
                try
                {
                    stream = new SslStream(client.GetStream(), false);
                    stream.AuthenticateAsServer(server.certificate);
                    StreamReader reader = new StreamReader(stream, new UTF8Encoding(false));
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int separator = line.IndexOf('|');
                        if (separator > 0)
                            Handle(line.Substring(0, separator), line.Substring(separator + 1).Split(','));
                    }
                }
                catch (Exception e) when (e is IOException || e is AuthenticationException || e is ObjectDisposedException)
                {
                    Console.WriteLine("Connection ended: " + e.Message);
                }
                screenOn = false;
                touchReceiver?.Close();
                client.Close();
            }

            private void Send(string tag, string payload)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(tag + "|" + payload + "\n");
                lock (writeLock)
                {
                    stream.Write(bytes);
                    stream.Flush();
                }
            }

            private void Handle(string tag, string[] fields)
            {
                switch (tag)
                {
                    case "BATTERY": Battery(fields[0]); break;
                    case "STORAGE": Storage(fields[0]); break;
                    case "APPS": Apps(fields); break;
                    case "FILE": File(fields); break;
                    case "SCREEN": Screen(fields); break;
                }
            }

            private void Battery(string command)
            {
                if (command == "level")
                    Send("BATTERY", "level,80");
                else if (command == "isCharging")
                    Send("BATTERY", "isCharging,false");
            }

            private void Storage(string command)
            {
                DriveInfo drive = new DriveInfo(server.storage);
                if (command == "total")
                    Send("STORAGE", "total," + Gigabytes(drive.TotalSize));
                else if (command == "available")
                    Send("STORAGE", "available," + Gigabytes(drive.AvailableFreeSpace));
            }

            private static string Gigabytes(long bytes)
            {
                return (bytes / 1073741824.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " GB";
            }

            private void Apps(string[] fields)
            {
                string[] apps = server.apps;
                int index = fields.Length > 1 && int.TryParse(fields[1], out int parsed) && parsed >= 0 && parsed < apps.Length ? parsed : -1;
                switch (fields[0])
                {
                    case "count":
                        Send("APPS", "count," + apps.Length);
                        break;
                    case "list":
                        if (index >= 0)
                            Send("APPS", "list," + index + "," + Label(apps[index]));
                        break;
                    case "icon":
                        if (index >= 0)
                            Send("APPS", "icon," + index + "," + Convert.ToHexString(System.IO.File.ReadAllBytes(apps[index])));
                        break;
                    case "favorites":
                        Send("APPS", "favorites," + string.Join("_", Enumerable.Range(0, 4).Select(i => i < apps.Length ? Label(apps[i]) : "")));
                        break;
                    case "launch":
                        if (index >= 0)
                            Console.WriteLine("Launching app " + Label(apps[index]));
                        break;
                }
            }

            private static string Label(string iconPath)
            {
                return Path.GetFileNameWithoutExtension(iconPath);
            }

            /// <summary>
            /// The local file or folder of a phone path such as "/Music/a.mp3"; null outside the storage.
            /// </summary>
            private string Local(string phonePath)
            {
                string local = Path.GetFullPath(Path.Combine(server.storage, phonePath.TrimStart('/')));
                return local == server.storage || local.StartsWith(server.storage + Path.DirectorySeparatorChar) ? local : null;
            }

            private string Info(string phonePath)
            {
                string local = Local(phonePath);
                bool isDirectory = Directory.Exists(local);
                FileSystemInfo info = isDirectory ? new DirectoryInfo(local) : new FileInfo(local);
                long length = isDirectory ? 0 : ((FileInfo)info).Length;
                return phonePath + "+" + (isDirectory ? "dir" : "file") + "+" + length + "+" + new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            }

            private void File(string[] fields)
            {
                string argument = fields.Length > 1 ? fields[1] : "";
                switch (fields[0])
                {
                    case "enumerate":
                        {
                            string folder = Local(argument);
                            string prefix = argument.TrimEnd('/') + "/";
                            IEnumerable<string> names = folder != null && Directory.Exists(folder)
                                ? Directory.EnumerateFileSystemEntries(folder).Select(entry => prefix + Path.GetFileName(entry))
                                : Enumerable.Empty<string>();
                            Send("FILE", "enumerate," + string.Join("+", names));
                            break;
                        }
                    case "info":
                        if (Local(argument) != null)
                            Send("FILE", "info," + Info(argument));
                        break;
                    case "delete":
                        {
                            string local = Local(argument.Split('+')[0]);
                            if (local != null && Directory.Exists(local))
                                Directory.Delete(local, true);
                            else if (local != null)
                                System.IO.File.Delete(local);
                            Send("FILE", "refresh");
                            break;
                        }
                    case "gather":
                        Gather(fields.Length > 2 ? fields[2] : "");
                        break;
                    case "transfer":
                        if (argument == "delphin" && downloads.Count > 0)
                        {
                            SendDownload(0);
                        }
                        else if (argument == "device" && fields.Length > 3 && int.TryParse(fields[2], out int last))
                        {
                            uploadFolder = fields[3];
                            uploads = new string[last + 1];
                            Send("FILE", "listtransfer");
                        }
                        break;
                    case "listtransfer":
                        if (fields.Length > 2 && int.TryParse(argument, out int listed) && listed >= 0 && listed < uploads.Length)
                        {
                            uploads[listed] = fields[2].Split('+')[0];
                            if (uploads.All(path => path != null))
                                Send("FILE", "send,0");
                        }
                        break;
                    case "receive":
                        if (fields.Length > 2 && int.TryParse(argument, out int received) && received >= 0 && received < uploads.Length)
                        {
                            string local = Local(uploadFolder.TrimEnd('/') + "/" + uploads[received].TrimStart('/'));
                            if (local != null)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(local));
                                System.IO.File.WriteAllBytes(local, Convert.FromBase64String(fields[2]));
                                Console.WriteLine("Received " + local);
                            }
                            Send("FILE", "send," + (received + 1));
                        }
                        break;
                    case "send":
                        if (int.TryParse(argument, out int next) && next >= 0 && next < downloads.Count)
                            SendDownload(next);
                        break;
                }
            }

            /// <summary>
            /// Lists every file under the requested paths for a download to the PC.
            /// </summary>
            private void Gather(string paths)
            {
                downloads = new List<string>();
                foreach (string path in paths.Split('+', StringSplitOptions.RemoveEmptyEntries))
                {
                    string local = Local(path);
                    if (local != null && Directory.Exists(local))
                    {
                        foreach (string file in Directory.EnumerateFiles(local, "*", SearchOption.AllDirectories))
                            downloads.Add("/" + Path.GetRelativePath(server.storage, file).Replace('\\', '/'));
                    }
                    else if (local != null && System.IO.File.Exists(local))
                    {
                        downloads.Add(path);
                    }
                }
                for (int i = 0; i < downloads.Count; i++)
                {
                    Send("FILE", "gather," + i + "," + downloads.Count + "," + Info(downloads[i]));
                }
            }

            private void SendDownload(int index)
            {
                Send("FILE", "receive," + index + "," + Convert.ToBase64String(System.IO.File.ReadAllBytes(Local(downloads[index]))));
            }

            private void Screen(string[] fields)
            {
                switch (fields[0].ToUpperInvariant())
                {
                    case "RESOLUTION":
                        Send("SCREEN", "resolution,set");
                        break;
                    case "START":
                        StartScreen(fields.Length > 1 ? fields[1] : "");
                        break;
                    case "STOP":
                        screenOn = false;
                        Send("SCREEN", "stop");
                        break;
                    case "PRESS":
                        Console.WriteLine("Press: " + (fields.Length > 1 ? fields[1] : ""));
                        break;
                    case "KEY":
                        if (fields.Length > 1 && int.TryParse(fields[1], out int code))
                            Console.WriteLine("Key: " + (char)code);
                        break;
                }
            }

            /// <summary>
            /// Sends the placeholder screen to the PC's UDP receiver and prints the touches that come
            /// back, both encrypted with a key made for this start.
            /// </summary>
            private void StartScreen(string receiver)
            {
                int separator = receiver.LastIndexOf(':');
                if (separator < 0 || !IPAddress.TryParse(receiver.Substring(0, separator), out IPAddress address)
                    || !int.TryParse(receiver.Substring(separator + 1), out int port))
                    return;
                IPEndPoint target = new IPEndPoint(address, port);

                byte[] key = RandomNumberGenerator.GetBytes(32);
                aes?.Dispose();
                aes = new AesGcm(key, 16);
                if (touchReceiver == null)
                {
                    IPAddress local = ((IPEndPoint)client.Client.LocalEndPoint).Address;
                    touchReceiver = new UdpClient(new IPEndPoint(local.IsIPv4MappedToIPv6 ? local.MapToIPv4() : local, 0));
                    new Thread(ReceiveTouches) { IsBackground = true }.Start();
                }
                Send("SCREEN", "start,ok," + touchReceiver.Client.LocalEndPoint + "," + Base64Url(key) + "," + Base64Url(RandomNumberGenerator.GetBytes(12)));

                if (!screenOn)
                {
                    screenOn = true;
                    byte[] frame = System.IO.File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "screen.png"));
                    new Thread(() =>
                    {
                        using (UdpClient sender = new UdpClient(target.AddressFamily))
                        {
                            while (screenOn)
                            {
                                byte[] data = Encrypt(frame);
                                sender.Send(data, data.Length, target);
                                Thread.Sleep(100);
                            }
                        }
                    }) { IsBackground = true }.Start();
                }
            }

            private void ReceiveTouches()
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    byte[] data;
                    try
                    {
                        data = touchReceiver.Receive(ref from);
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                        return;
                    }
                    byte[] plain = Decrypt(data);
                    if (plain != null)
                        Console.WriteLine("Touch: " + Encoding.UTF8.GetString(plain));
                }
            }

            /// <summary>
            /// [int32 big-endian 12][12-byte nonce][ciphertext][16-byte tag]
            /// </summary>
            private byte[] Encrypt(byte[] plain)
            {
                byte[] data = new byte[16 + plain.Length + 16];
                data[3] = 12;
                RandomNumberGenerator.Fill(data.AsSpan(4, 12));
                aes.Encrypt(data.AsSpan(4, 12), plain, data.AsSpan(16, plain.Length), data.AsSpan(16 + plain.Length));
                return data;
            }

            private byte[] Decrypt(byte[] data)
            {
                if (data.Length < 32 || data[3] != 12)
                    return null;
                byte[] plain = new byte[data.Length - 32];
                try
                {
                    aes.Decrypt(data.AsSpan(4, 12), data.AsSpan(16, plain.Length), data.AsSpan(data.Length - 16), plain);
                    return plain;
                }
                catch (CryptographicException)
                {
                    return null;
                }
            }

            private static string Base64Url(byte[] bytes)
            {
                return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            }
        }
    }
}
