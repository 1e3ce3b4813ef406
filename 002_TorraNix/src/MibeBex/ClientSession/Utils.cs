/*
 * Groups stateless helpers for the client session: Windows shell and user32 interop for folders
 * and keyboard input, bitmap conversion between WPF and GDI+, and string, hex and base64 decoding.
 * No method keeps state between calls. The keyboard helpers read the calling thread's key state.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace TorraNix.MibeBex.ClientSession
{
    public class Utils
    {
        /// <summary>
        /// Translation modes for MapVirtualKey; GetCharFromKey uses MAPVK_VK_TO_VSC to get a scan
        /// code.
        /// </summary>
        public enum MapType : uint
        {
            MAPVK_VK_TO_VSC = 0,
            MAPVK_VSC_TO_VK = 1,
            MAPVK_VK_TO_CHAR = 2,
            MAPVK_VSC_TO_VK_EX = 3,
        }

        public static class KnownFolder
        {
            /// <summary>
            /// Known-folder ID that GetDownloadsPath passes to SHGetKnownFolderPath.
            /// </summary>
            public static readonly Guid Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);


        [DllImport("user32.dll")]
        public static extern int ToUnicode(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszBuff, int cchBuff, uint wFlags);

        [DllImport("user32.dll")]
        public static extern bool GetKeyboardState(byte[] lpKeyState);

        [DllImport("user32.dll")]
        public static extern uint MapVirtualKey(uint uCode, MapType uMapType);

        public static string GetDownloadsPath()
        {
            string path;
            // Only the out path is inspected, and a null path becomes an empty string.
            SHGetKnownFolderPath(KnownFolder.Downloads, 0, IntPtr.Zero, out path);

            if (path == null)
                return "";

            return path;
        }

        public static string CommonPrefix(string str, params string[] more)
        {
            // Counts the leading characters of str that every other string has at the same index.
            // CommonPrefix("abcd", "abx", "abcz") stops at index 2 and returns "ab". With no other
            // strings, All is true and str is returned whole.
            int prefixLength = str.TakeWhile((ch, i) => more.All(s => i < s.Length && s[i] == ch)).Count();
            return str.Substring(0, prefixLength);
        }

        public static byte[] hexStringToByteArray(string s)
        {
            char[] chars = s.ToCharArray();
            // Two hex digits make one byte, so "0aFF" gives {0x0A, 0xFF}. An odd length throws
            // IndexOutOfRangeException on the last pair, and a non-hex digit throws
            // FormatException.
            byte[] rtn = new byte[chars.Length / 2];

            for (int i = 0; i < chars.Length; i += 2)
            {
                rtn[i / 2] = Convert.ToByte("" + chars[i] + chars[i + 1], 16);
            }

            return rtn;
        }

        public static System.Drawing.Bitmap BitmapFromSource(BitmapSource bitmapsource)
        {
            FormatConvertedBitmap converted = new FormatConvertedBitmap();
            converted.BeginInit();
            converted.Source = bitmapsource;
            // Bgra32 has the same byte layout as GDI+ Format32bppArgb, so the pixels copy without
            // reordering.
            converted.DestinationFormat = System.Windows.Media.PixelFormats.Bgra32;
            converted.EndInit();

            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(converted.PixelWidth, converted.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Imaging.BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // Int32Rect.Empty copies the whole image into the locked buffer of Height times Stride
            // bytes.
            converted.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public static BitmapImage BitmapImageFromBitmap(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                return null;

            using (MemoryStream mem = new MemoryStream())
            {
                // Round-trips through PNG so WPF can decode the bitmap. OnLoad reads the stream
                // fully during EndInit, so the stream can be disposed on return, and Freeze lets
                // any thread use the result.
                bitmap.Save(mem, System.Drawing.Imaging.ImageFormat.Png);
                mem.Position = 0;

                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = mem;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        public static byte[] javaBase64toCSharpBytes(string javaBase64)
        {
            // Pads with '=' up to a multiple of 4 and maps '-' and '_' to '+' and '/'. A
            // 22-character string gets (4 - 2) % 4 = 2 pad characters and decodes to 16 bytes. A
            // length already divisible by 4 gets no padding.
            int padding = (4 - javaBase64.Length % 4) % 4;
            return Convert.FromBase64String(javaBase64.PadRight(javaBase64.Length + padding, '=').Replace('-', '+').Replace('_', '/'));
        }

        public static char GetCharFromKey(Key key)
        {
            char ch = '\0';

            int virtualKey = KeyInterop.VirtualKeyFromKey(key);
            byte[] keyboardState = new byte[256];
            // Reads the calling thread's key state, so Shift, Caps Lock and similar keys shape the
            // result; Key.A with Shift down gives 'A'.
            GetKeyboardState(keyboardState);

            uint scanCode = MapVirtualKey((uint)virtualKey, MapType.MAPVK_VK_TO_VSC);
            StringBuilder stringBuilder = new StringBuilder(2);

            int result = ToUnicode((uint)virtualKey, scanCode, keyboardState, stringBuilder, stringBuilder.Capacity, 0);
            // ToUnicode returns -1 for a dead key, 0 for no translation, and otherwise the number
            // of characters written. Only the first character is kept, and the first two cases
            // leave '\0'.
            switch (result)
            {
                case -1:
                    break;
                case 0:
                    break;
                case 1:
                    ch = stringBuilder[0];
                    break;
                default:
                    ch = stringBuilder[0];
                    break;
            }
            return ch;
        }
    }
}
