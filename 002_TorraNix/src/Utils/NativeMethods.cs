using System;
using System.Runtime.InteropServices;

namespace TorraNix.Utils
{
    /// <summary>
    /// The user32 calls that register a window for device-change notifications.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// A class rather than a struct, because DeviceManager reads it back with
        /// Marshal.PtrToStructure(IntPtr, object).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public class DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, uint Flags);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool UnregisterDeviceNotification(IntPtr Handle);
    }
}
