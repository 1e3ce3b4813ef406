/*
 * Receives encrypted screen frames over UDP, decrypts them with the shared EncryptionManager and
 * decodes each one into a frozen WPF BitmapImage that is passed to a callback. The constructor
 * binds the socket at once, and start launches the receive thread. That thread calls onReceive for
 * each datagram, so the callback runs on the receive thread, not the UI thread.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Windows.Media.Imaging;
using TorraNix.Utils;

namespace TorraNix.MibeBex.ClientSession.Screen
{
    public class ScreenReceiveServer
    {

        UDPSocket receiveServer;
        EncryptionManager encryption;

        System.Action<BitmapImage> frameCallback;

        public ScreenReceiveServer(ConnectionToken receiveToken, EncryptionManager encryption)
        {
            receiveServer = new UDPSocket();
            this.encryption = encryption;
            receiveServer.Server(receiveToken.ip, receiveToken.port, onReceive);
        }

        public void start()
        {
            receiveServer.StartThread();
        }

        public void Stop()
        {
            receiveServer.StopThread();
        }

        public void setFrameCallback(System.Action<BitmapImage> callback)
        {
            frameCallback = callback;
        }

        public void onReceive(byte[] data)
        {
            // A datagram that fails to decrypt still reaches the callback, as null.
            frameCallback?.Invoke(decodeEncryptedImage(data));
        }

        public BitmapImage? decodeEncryptedImage(byte[] data)
        {
            //decode image
            byte[] image = encryption.Decrypt(data);
            if(image == null)
            {
                return null;
            }
            else
            {
                return decodeImage(image);
            }
        }

        /// <summary>
        /// If the bytes are not a decodable image, EndInit throws. The exception propagates to the
        /// UDP receive loop, whose catch drops that datagram.
        /// </summary>
        BitmapImage? decodeImage(byte[] imageData)
        {
            if (imageData == null || imageData.Length == 0)
                return null;

            BitmapImage image = new BitmapImage();
            using (var mem = new MemoryStream(imageData))
            {
                mem.Position = 0;
                image.BeginInit();
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = null;
                image.StreamSource = mem;
                image.EndInit();

                if (DEBUG_saveAllReceivedImages)
                {
                    saveScreenImage("image_" + savedImageCount + ".png", image);
                    ++savedImageCount;
                }
            }
            // Freezing lets threads other than the receive thread that built the image read it.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// When set, every decoded frame is also written to the current directory as image_N.png,
        /// with N counting up from 0.
        /// </summary>
        private bool DEBUG_saveAllReceivedImages = false;
        private int savedImageCount = 0;

        void saveScreenImage(string filePath, BitmapImage image)
        {
            BitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(image));

            using (var fileStream = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
            {
                encoder.Save(fileStream);
            }
        }
    }
}
