using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PhoneStandIn;
using TorraNix.MibeBex;
using TorraNix.MibeBex.ClientSession;
using TorraNix.MibeBex.ClientSession.Screen;
using Xunit;
using PhoneFile = TorraNix.MibeBex.ClientSession.FileInfo;

namespace Tests
{
    /// <summary>
    /// TorraNix's phone client against the phone stand-in, which serves a temporary folder.
    /// </summary>
    public class PhoneLinkTests : IDisposable
    {
        /// <summary>
        /// Ten seconds, used both for event waits and for polling.
        /// </summary>
        private const int timeout = 10000;
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own phone storage.
        /// </summary>
        private readonly string storage = Directory.CreateTempSubdirectory("phone").FullName;
        private readonly PhoneServer phone;
        private readonly ClientService client;
        private readonly Callbacks callbacks = new Callbacks();

        /// <summary>
        /// The auto-reset events let each wait consume exactly one signal; connected stays set once
        /// raised.
        /// </summary>
        private class Callbacks : FileCallbacks, SocketOnConnectionChanged
        {
            public readonly AutoResetEvent loaded = new AutoResetEvent(false);
            public readonly AutoResetEvent transferred = new AutoResetEvent(false);
            public readonly ManualResetEventSlim connected = new ManualResetEventSlim();
            public void TransferStart() { }
            public void TransferEnd() { transferred.Set(); }
            public void LoadStart() { }
            public void LoadFinished() { loaded.Set(); }
            public void DatasetChanged() { }
            public void onConnect() { connected.Set(); }
            public void onDisconnect() { }
        }

        public PhoneLinkTests()
        {
            Directory.CreateDirectory(Path.Combine(storage, "Music"));
            File.WriteAllText(Path.Combine(storage, "Music", "a.mp3"), "song a");
            // "song a" is 6 bytes and "song b!" is 7, the lengths the listing test expects.
            File.WriteAllText(Path.Combine(storage, "Music", "b.mp3"), "song b!");
            phone = new PhoneServer(storage, null);
            // Port 0 lets the OS pick a free port; Start returns the one actually bound.
            int port = phone.Start(0);

            client = new ClientService(ConnectionToken.FromString("127.0.0.1:" + port));
            // The callback is attached before connecting so no load or transfer signal is missed.
            client.fileReceiver.callback = callbacks;
            client.connectionManager.Start();
        }

        public void Dispose()
        {
            // The client stops before the server, and storage is removed last.
            client.connectionManager.Stop(false);
            phone.Stop();
            Directory.Delete(storage, true);
        }

        private void WaitUntil(Func<bool> condition)
        {
            // Polls every 20 ms and fails once about the timeout has been slept through.
            for (int waited = 0; !condition(); waited += 20)
            {
                Assert.True(waited < timeout, "timed out");
                Thread.Sleep(20);
            }
        }

        private List<PhoneFile> List(string folder)
        {
            // Clearing first stops a signal left over from an earlier load from satisfying this
            // wait.
            callbacks.loaded.Reset();
            client.fileReceiver.cd(folder);
            Assert.True(callbacks.loaded.WaitOne(timeout));
            return client.fileReceiver.currentDirectoryFiles.ToList();
        }

        [Fact]
        public void ConnectingBringsBatteryAndStorage()
        {
            WaitUntil(() => client.batteryReceiver.level == 80 && client.storageReceiver.available.EndsWith(" GB") && client.storageReceiver.total.EndsWith(" GB"));
            Assert.False(client.batteryReceiver.isCharging);
        }

        [Fact]
        public void ReceiverRegisteredWhileConnectedIsToldAtOnce()
        {
            // Once battery data has arrived the link is up, so registration happens while
            // connected.
            WaitUntil(() => client.batteryReceiver.level == 80);
            client.connectionManager.RegisterBroadcastReceiver(callbacks);
            Assert.True(callbacks.connected.IsSet);
        }

        [Fact]
        public void FolderListsWithInfo()
        {
            WaitUntil(() => client.batteryReceiver.level == 80);
            PhoneFile music = Assert.Single(List("/"));
            Assert.Equal("/Music", music.pathFromRoot);
            Assert.True(music.isDirectory);

            List<PhoneFile> songs = List("/Music/");
            // Entries come back in name order.
            Assert.Equal(new[] { "/Music/a.mp3", "/Music/b.mp3" }, songs.Select(f => f.pathFromRoot));
            Assert.Equal(new long[] { 6, 7 }, songs.Select(f => f.length));
            Assert.All(songs, f => Assert.False(f.isDirectory));

            // The local file system asks the phone for nothing; switching back lists the root again.
            callbacks.loaded.Reset();
            client.fileReceiver.setUseLocalFileSystem(true);
            client.fileReceiver.setUseLocalFileSystem(false);
            Assert.True(callbacks.loaded.WaitOne(timeout));
            Assert.Equal("/Music", Assert.Single(client.fileReceiver.currentDirectoryFiles).pathFromRoot);
        }

        [Fact]
        public void LargeFolderListsWhole()
        {
            Directory.CreateDirectory(Path.Combine(storage, "Big"));
            // 1500 long names make a large listing; every entry must arrive.
            for (int i = 0; i < 1500; i++)
            {
                File.WriteAllText(Path.Combine(storage, "Big", "a rather long song file name number " + i + ".mp3"), "x");
            }
            WaitUntil(() => client.batteryReceiver.level == 80);

            List<PhoneFile> files = List("/Big/");

            Assert.Equal(1500, files.Count);
            Assert.All(files, f => Assert.Equal(1, f.length));
        }

        [Fact]
        public void UploadLandsWithTheSameBytes()
        {
            WaitUntil(() => client.batteryReceiver.level == 80);
            string local = Directory.CreateTempSubdirectory("pc").FullName;
            try
            {
                // Random bytes make any truncation or corruption show up in the comparison.
                byte[] bytes = RandomNumberGenerator.GetBytes(50000);
                Directory.CreateDirectory(Path.Combine(local, "album"));
                File.WriteAllBytes(Path.Combine(local, "album", "song.bin"), bytes);
                File.WriteAllText(Path.Combine(local, "album", "notes.txt"), "notes");

                // Paths are relative to the local root, so the files land under "album" in phone
                // storage.
                List<PhoneFile> files = PhoneFile.gatherFiles(Path.Combine(local, "album"), local);
                client.fileReceiver.InitTransferDeviceToDelphin(files, local);

                Assert.True(callbacks.transferred.WaitOne(timeout));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(storage, "album", "song.bin")));
                Assert.Equal("notes", File.ReadAllText(Path.Combine(storage, "album", "notes.txt")));
                Assert.All(files, f => Assert.True(f.isTransferred));

                PhoneFile song = files.Single(f => f.getFileName() == "song.bin");
                // The date string matches the local file's last write time in short date form.
                Assert.Equal(File.GetLastWriteTime(Path.Combine(local, "album", "song.bin")).ToShortDateString(), song.getDateString());
                // delete removes the local file.
                song.delete();
                Assert.False(File.Exists(Path.Combine(local, "album", "song.bin")));
            }
            finally
            {
                Directory.Delete(local, true);
            }
        }

        [Fact]
        public void DeleteRemovesTheFileAndRefreshesTheListing()
        {
            WaitUntil(() => client.batteryReceiver.level == 80);
            List<PhoneFile> songs = List("/Music/");

            // The delete triggers a refresh of the current folder, which signals loaded.
            callbacks.loaded.Reset();
            client.fileReceiver.deleteFiles(songs.Where(f => f.getFileName() == "a.mp3").ToList());

            Assert.True(callbacks.loaded.WaitOne(timeout));
            Assert.False(File.Exists(Path.Combine(storage, "Music", "a.mp3")));
            Assert.Equal("/Music/b.mp3", Assert.Single(client.fileReceiver.currentDirectoryFiles).pathFromRoot);
        }
    }

    public class TouchTests
    {
        [Fact]
        public void TouchDecryptsToItsTextAtTheReceiver()
        {
            int port;
            // Borrows a free port from the OS and releases it so the receiver can bind to it.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
            // Both sides share one 32-byte key.
            EncryptionManager encryption = new EncryptionManager(RandomNumberGenerator.GetBytes(32));
            string received = null;
            ManualResetEventSlim got = new ManualResetEventSlim();
            UDPSocket receiver = new UDPSocket();
            // The callback runs on the receiver's thread.
            receiver.Server("127.0.0.1", port, data =>
            {
                received = Encoding.UTF8.GetString(encryption.Decrypt(data));
                got.Set();
            });
            receiver.StartThread();

            TouchSendClient touch = new TouchSendClient(ConnectionToken.FromString("127.0.0.1:" + port), encryption);
            touch.Start();
            touch.writeTouch(10, 20, TouchType.down);

            Assert.True(got.Wait(10000));
            Assert.Equal("touch_0_10_20_0_1", received);

            // The receiver goes away and the client stops while touches are still being sent.
            receiver.StopThread();
            for (int i = 0; i < 1000; i++)
            {
                touch.writeTouch(i, i, TouchType.move);
            }
            touch.Stop();
        }

        [Fact]
        public void DecryptRefusesAFrameWithAnotherKey()
        {
            byte[] frame = new EncryptionManager(RandomNumberGenerator.GetBytes(32)).Encrypt(Encoding.UTF8.GetBytes("touch_1_5_5_0_0"));
            // With a different key, Decrypt returns null rather than throwing.
            Assert.Null(new EncryptionManager(RandomNumberGenerator.GetBytes(32)).Decrypt(frame));
        }
    }

    public class ConnectionTokenTests
    {
        [Fact]
        public void FromStringReadsIpAndPortAndRefusesAnythingElse()
        {
            ConnectionToken token = ConnectionToken.FromString("192.168.1.20:5555");
            Assert.Equal("192.168.1.20", token.ip);
            Assert.Equal(5555, token.port);
            // The token round-trips to the same text.
            Assert.Equal("192.168.1.20:5555", token.ToString());

            // Rejected: no port, a host name, a non-numeric port, a port above 65535 and an empty
            // string.
            Assert.Null(ConnectionToken.FromString("192.168.1.20"));
            Assert.Null(ConnectionToken.FromString("phone:5555"));
            Assert.Null(ConnectionToken.FromString("192.168.1.20:port"));
            Assert.Null(ConnectionToken.FromString("192.168.1.20:70000"));
            Assert.Null(ConnectionToken.FromString(""));
        }
    }
}
