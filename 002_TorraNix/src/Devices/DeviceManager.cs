/*
 * Tracks a fixed set of known music players, keyed by name, and keeps each one's connected flag,
 * drive root and space figures in step with what Windows reports. The constructor creates the
 * players through UADevice.GetUADevices and registers a device-interface notification for each
 * class GUID against the main window; OnInit then hooks that window's message procedure, so every
 * WM_DEVICECHANGE message with data queues RefreshDeviceData on the dispatcher. A refresh resets
 * every player, lets ParseUSBDeviceData fill in drive letters and volume sizes through WMI, and
 * then calls OnConnected or OnDisconnect on each one. Refreshes are ignored for the first 10
 * seconds after construction, and OnClose releases the notification handles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using TorraNix.Utils;

namespace TorraNix.Devices
{
    public class DeviceManager
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;

        /// <summary>
        /// The window that receives device notifications, hosts the message hook and owns the
        /// player tabs.
        /// </summary>
        public MainWindow main = null;
        /// <summary>
        /// Set by UpdateDeviceStatus and ToggleDeviceStatus, and set to true by ParseUSBDeviceData
        /// whenever any player is given a drive letter.
        /// </summary>
        public bool DeviceStatus { get; private set; } = false;
        /// <summary>
        /// Player names must be unique, since they are the keys used by GetDeviceByName.
        /// </summary>
        Dictionary<string, UADevice> devicesByName;

        /// <summary>
        /// Minimum gap, in milliseconds, between two accepted status changes. For example, with the
        /// last change at 1000 ms, a call at 1200 ms (gap 200) is dropped and a call at 1300 ms
        /// (gap 300) is accepted.
        /// </summary>
        readonly long deviceUpdateTimeout = 250;
        long lastDeviceUpdateTime = 0;
        /// <summary>
        /// Stays true until the 10-second delay started in the constructor ends; meanwhile
        /// RefreshDeviceData returns at once.
        /// </summary>
        private bool isWaiting = true;
        public DeviceManager(MainWindow main)
        {
            this.main = main;
            this.m_hNotifyDevNodeList = new List<IntPtr>();

            this.devicesByName = new Dictionary<string, UADevice>();

            List<UADevice> devices = UADevice.GetUADevices(this);
            for (int i = 0; i < devices.Count; i++)
            {
                RegisterNotification(devices[i].classGuid);
                // Dictionary.Add throws ArgumentException if two players share a name.
                this.devicesByName.Add(devices[i].name, devices[i]);
            }






            // The continuation runs on a thread-pool thread, so the first real refresh is sent to
            // the dispatcher rather than run there.
            Task.Delay(10000).ContinueWith(t =>
            {
                isWaiting = false;
                Application.Current.Dispatcher.InvokeAsync(RefreshDeviceData);
            });


        }

        public UADevice GetDeviceByName(String name)
        {
            UADevice device;
            // Unknown names give null rather than an exception.
            if (this.devicesByName.TryGetValue(name, out device))
            {
                return device;
            }
            return null;
        }

        /// <summary>
        /// Returns a copy of the players, so callers cannot change the dictionary; with no players
        /// it returns null, not an empty array.
        /// </summary>
        public UADevice[] GetDevices()
        {
            if (this.devicesByName.Values.Count > 0)
            {
                UADevice[] toReturn = new UADevice[this.devicesByName.Values.Count];
                this.devicesByName.Values.CopyTo(toReturn, 0);
                return toReturn;
            }
            else
            {
                return null;
            }
        }
        public void OnInit()
        {
            //Add hook to listen for if any device is plugged or unplugged
            var source = PresentationSource.FromVisual(this.main) as HwndSource;
            // PresentationSource.FromVisual returns null until the window has been shown, so
            // OnInit has to run after that.
            source.AddHook(this.WndProc);

            //Check if any device is currently connected
            RefreshDeviceData();

        }

        public void OnClose()
        {
            UnregisterNotification();
        }

        /// <summary>
        /// Always returns zero and never sets handled, so the message still reaches other hooks and
        /// default processing.
        /// </summary>
        protected IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                // Only device-change messages that carry a broadcast structure in lParam trigger a
                // refresh.
                if (lParam != IntPtr.Zero)
                {
                    Application.Current.Dispatcher.InvokeAsync(RefreshDeviceData);
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// One notification handle per RegisterNotification call, released in
        /// UnregisterNotification.
        /// </summary>
        List<IntPtr> m_hNotifyDevNodeList;

        private void RegisterNotification(Guid guid)
        {
            IntPtr ptr;

            NativeMethods.DEV_BROADCAST_DEVICEINTERFACE NotificationFilter = new NativeMethods.DEV_BROADCAST_DEVICEINTERFACE();

            // Windows checks dbcc_size against the marshalled size of the structure.
            NotificationFilter.dbcc_size = Marshal.SizeOf(NotificationFilter);
            NotificationFilter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE; //MUST be 5
            NotificationFilter.dbcc_reserved = 0; // MUST be 0, otherwise invalid param
            NotificationFilter.dbcc_classguid = guid; //Want this class guid, cant just use GUID_DEVINTERFACE_USB_DEVICE must be a specific guid (could be some generic ones tho, GUID_DEVCLASS_DISKDRIVE worked for flash drive)

            IntPtr devNotificationHandle;

            // The filter must sit in unmanaged memory for the native call; the block is freed once
            // registration returns.
            ptr = Marshal.AllocHGlobal(NotificationFilter.dbcc_size);
            // Copy the NativeMethods.DEV_BROADCAST_DEVICEINTERFACE structure to IntPtr (unmanaged memory)
            Marshal.StructureToPtr(NotificationFilter, ptr, true);

            // Register for the device event notification
            devNotificationHandle = NativeMethods.RegisterDeviceNotification(new WindowInteropHelper(main).Handle, ptr, DEVICE_NOTIFY_WINDOW_HANDLE);
            this.m_hNotifyDevNodeList.Add(devNotificationHandle);


            Marshal.PtrToStructure(ptr, NotificationFilter);
            Marshal.FreeHGlobal(ptr);

        }

        private void UnregisterNotification()
        {
            for (int i = 0; i < this.m_hNotifyDevNodeList.Count; i++)
            {
                NativeMethods.UnregisterDeviceNotification(this.m_hNotifyDevNodeList[i]);
            }


        }
        /// <summary>
        /// Accepts the new value only when more than deviceUpdateTimeout ms have passed since the
        /// last accepted change; the time stamp moves even when the value is unchanged, but a
        /// refresh is queued only when the value flips.
        /// </summary>
        public void UpdateDeviceStatus(bool toSet)
        {
            if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastDeviceUpdateTime > deviceUpdateTimeout)
            {
                bool before = DeviceStatus;
                DeviceStatus = toSet;
                lastDeviceUpdateTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                if (DeviceStatus != before)
                {
                    Application.Current.Dispatcher.InvokeAsync(RefreshDeviceData);
                }
            }
        }
        /// <summary>
        /// Same time gate as UpdateDeviceStatus, but every accepted call flips the status and
        /// queues a refresh.
        /// </summary>
        public void ToggleDeviceStatus()
        {
            if (DateTimeOffset.Now.ToUnixTimeMilliseconds() - lastDeviceUpdateTime > deviceUpdateTimeout)
            {
                DeviceStatus = !DeviceStatus;
                lastDeviceUpdateTime = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                Application.Current.Dispatcher.InvokeAsync(RefreshDeviceData);
            }
        }


        public void RefreshDeviceData()
        {
            if (isWaiting)
            {
                return;
            }
            // The players' state before the query: a failed query tells nothing of which players
            // are present, so they keep it.
            List<(UADevice device, bool connected, string pathPrefix)> before = devicesByName.Values.Select(device => (device, device.connected, device.pathPrefix)).ToList();
            // A ManagementException from any WMI query aborts the whole refresh, and no connect or
            // disconnect callbacks run.
            try
            {
                foreach (KeyValuePair<string, UADevice> entry in devicesByName)
                {
                    // Each player starts as disconnected with an empty root, so one that the query
                    // does not find stays that way.
                    entry.Value.connected = false;
                    entry.Value.pathPrefix = "";
                }
                ParseUSBDeviceData();
            }
            catch (ManagementException err)
            {
                Trace.WriteLine(err.ToString());
                before.ForEach(state => (state.device.connected, state.device.pathPrefix) = (state.connected, state.pathPrefix));
                return;
            }
            // Each player gets one callback per successful refresh; OnConnected and OnDisconnect
            // skip repeats through their isInited flag.
            foreach (KeyValuePair<string, UADevice> entry in devicesByName)
            {
                if (entry.Value.connected)
                {
                    entry.Value.OnConnected();
                }
                else
                {
                    entry.Value.OnDisconnect();
                }
                Trace.WriteLine(entry.Value.ToString());
            }

        }

        /// <summary>
        /// For each player, looks up its drive letter through WMI, then scans every MSFT_Volume
        /// entry and copies the size figures of the volume whose letter is in the player's root.
        /// The volume query is run once per player, and a ManagementException from it reaches
        /// RefreshDeviceData.
        /// </summary>
        public void ParseUSBDeviceData()
        {
            foreach (KeyValuePair<string, UADevice> entry in devicesByName)
            {
                char driveLetter = entry.Value.GetDriveLetter();
                // '\0' is GetDriveLetter's result for a player that was not found. A result of 'E'
                // gives the root "E:\".
                if (driveLetter != '\0')
                {
                    DeviceStatus = true;
                    entry.Value.connected = true;
                    entry.Value.pathPrefix = driveLetter + ":\\";
                }

                using ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT * FROM MSFT_Volume");
                using ManagementObjectCollection volumes = searcher2.Get();

                foreach (ManagementObject queryObj in volumes)
                {
                    int letter;
                    if (queryObj["DriveLetter"] != null)
                    {
                        // The letter arrives as a char and is kept as its code; 32, the space
                        // character, marks a volume with no letter.
                        letter = (char)queryObj["DriveLetter"];
                    }
                    else
                    {
                        letter = 32;
                    }
                    // Size and SizeRemaining are unsigned; a missing value counts as 0.
                    ulong size = queryObj["Size"] == null ? 0 : (UInt64)queryObj["Size"];
                    ulong freeSpace = queryObj["SizeRemaining"] == null ? 0 : (UInt64)queryObj["SizeRemaining"];

                    if (letter != 32)
                    {
                        // A root such as "E:\" contains "E", so only that volume matches; a player
                        // with an empty root matches no volume and keeps its old size figures.
                        if (entry.Value.pathPrefix.Contains(((char)letter).ToString()))
                        {
                            entry.Value.bytesTotal = (Int64)size;
                            entry.Value.bytesFree = (Int64)freeSpace;
                        }
                    }
                }
            }
        }
    }
}
