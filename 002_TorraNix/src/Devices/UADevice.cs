/*
 * Models one supported music player: the WMI disk model it is found by, the class GUID used for
 * change notifications, the audio formats it plays, and its live state such as connection, drive
 * root and space. DeviceManager fills in connected, pathPrefix and the byte counts, then calls
 * OnConnected or OnDisconnect. OnConnected builds a tab with a header holding device info, a
 * playlist picker and upload and clear buttons, then BuildPlaylist scans the drive for music and
 * asks the computer music manager to back it up. Songs are queued through Add, which checks space
 * and format, and UploadAsync copies them to the drive on a worker thread, reporting back on the
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorraNix.Music;
using TorraNix.Music.Playlists;

namespace TorraNix.Devices
{
    public class UADevice
    {
        /// <summary>
        /// Matched exactly against the Model property of Win32_DiskDrive in GetDriveLetter.
        /// </summary>
        public readonly string deviceModel;
        public readonly Guid classGuid;
        public bool connected = false;
        public string name = "";
        /// <summary>
        /// Drive root such as "E:\" while connected and "" otherwise; song paths are appended to it
        /// on upload, and clearing deletes everything below it.
        /// </summary>
        public string pathPrefix = "";
        /// <summary>
        /// True while the tab exists, so OnConnected and OnDisconnect each run once per connection.
        /// </summary>
        public bool isInited = false;
        /// <summary>
        /// Only read here: it picks the status line and which prompts the clear and upload handlers
        /// show.
        /// </summary>
        public bool isBackedUp = false;
        /// <summary>
        /// Filled from the volume's SizeRemaining; while it is 0 every Add fails the space check.
        /// </summary>
        public long bytesFree = 0;
        public long bytesTotal = 0;
        public int minSampleRateKhz;
        public int maxSampleRateKhz;

        /// <summary>
        /// Order matters: the first entry is the target format for every song that needs
        /// converting, so the list must not be empty when songs are added.
        /// </summary>
        public List<AudioFormat> supportedFormats;
        /// <summary>
        /// True from the start of UploadAsync until its thread finishes; meanwhile Add refuses
        /// songs and the upload button does nothing.
        /// </summary>
        public bool uploadingData = false;
        public List<SongConverterTicket> songsToAdd;
        /// <summary>
        /// Running total of the file sizes of the queued songs, compared with bytesFree by
        /// CheckSpaceRequirements.
        /// </summary>
        public long bytesToAdd = 0;
        /// <summary>
        /// Null until the first drive scan in BuildPlaylist completes, and until then
        /// UpdateDeviceInfoText writes nothing.
        /// </summary>
        public Playlist deviceMusic;




        private DeviceManager dm;
        private TabItem tab;
        /// <summary>
        /// Child 0 is the header; child 1 is the scan message and later the song list, which
        /// BuildPlaylist replaces by index.
        /// </summary>
        private StackPanel content;
        TextBlock deviceInfo;
        /// <summary>
        /// Combo box read by the upload handler; swapped for a fresh one whenever the playlists
        /// change.
        /// </summary>
        private ComboBox selectionBoxCache;
        private StackPanel DeviceInfoBlock;
        /// <summary>
        /// The playlist-change callbacks of the tab's header, removed with the tab.
        /// </summary>
        private List<Action> headerCallbacks = new List<Action>();
        /// <summary>
        /// Private, so players are only created by GetUADevices.
        /// </summary>
        private UADevice(DeviceManager dm, string name, Guid guid, string deviceModel)
        {
            this.dm = dm;
            this.deviceModel = deviceModel;
            this.name = name;
            this.classGuid = guid;

            supportedFormats = new List<AudioFormat>();

            songsToAdd = new List<SongConverterTicket>();
        }


        /// <summary>
        /// Builds new instances on each call, all sharing the given manager; their names must
        /// differ because DeviceManager keys players by name.
        /// </summary>
        public static List<UADevice> GetUADevices(DeviceManager dm)
        {
            List<UADevice> list = new List<UADevice>();
            UADevice urbEars = new UADevice(dm, "SYRYN", new Guid("53F56307-B6BF-11D0-94F2-00A0C91EFB8B"), "ACTIONS HS USB FlashDisk USB Device");
            // Arguments are extension and the lowest and highest accepted bitrate in kbps; .mp3
            // comes first, so it is the conversion target.
            urbEars.supportedFormats.Add(new AudioFormat(".mp3", 32, 320));
            urbEars.supportedFormats.Add(new AudioFormat(".wma", 32, 384));
            urbEars.supportedFormats.Add(new AudioFormat(".wav", 32, 384));
            list.Add(urbEars);

            UADevice swimbuds = new UADevice(dm, "Swimbuds MP3", new Guid("3830404c-2020-5ba2-8df7-7d1d48355751"), "ACTIONS USB DISK FOB 2.0 USB Device");
            swimbuds.supportedFormats.Add(new AudioFormat(".mp3", 32, 320));
            swimbuds.supportedFormats.Add(new AudioFormat(".wma", 32, 384));
            swimbuds.supportedFormats.Add(new AudioFormat(".flac", 32, 384));
            swimbuds.supportedFormats.Add(new AudioFormat(".wav", 32, 384));
            list.Add(swimbuds);

            return list;
        }
        public override string ToString()
        {
            return name + " Path: " + pathPrefix + " " + (connected ? "Connected" : "Not Connected");
        }
        /// <summary>
        /// Follows three WMI links: the disk drive with this model, the partition whose Antecedent
        /// names that drive, and the logical disk whose Antecedent is that partition and whose
        /// Dependent holds the letter. Returns '\0' when any link is missing, when more than one
        /// matching drive is attached, or when any exception is thrown.
        /// </summary>
        public char GetDriveLetter()
        {
            try
            {
                // Backslashes and single quotes are escaped so the model can sit inside the
                // single-quoted WQL string literal.
                string escapedModel = (deviceModel ?? "").Replace("\\", "\\\\").Replace("'", "\\'");
                using ManagementObjectSearcher searcher1 = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDrive WHERE Model='" + escapedModel + "'");
                using ManagementObjectCollection disks = searcher1.Get();

                String device = "";
                String dependent = "";
                String driveLetter = "";
                String serialNumber = "";
                int found = 0;
                // With several matching drives, the last one's id and serial are kept, while found
                // counts them all for the check below.
                foreach (ManagementObject queryObj in disks)
                {
                    found++;
                    device = (String)queryObj["DeviceID"];
                    // The three trims turn an id such as "\\.\PHYSICALDRIVE2" into
                    // "PHYSICALDRIVE2", which is then searched for in the partition links.
                    device = device.Trim(new char[] { '\\' });
                    device = device.Trim(new char[] { '.' });
                    device = device.Trim(new char[] { '\\' });
                    serialNumber = (String)queryObj["SerialNumber"];
                }

                //Select * From Win32_DiskDriveToDiskPartition
                using ManagementObjectSearcher searcher2 = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_DiskDriveToDiskPartition");
                using ManagementObjectCollection partitions = searcher2.Get();

                foreach (ManagementObject queryObj in partitions)
                {
                    // Case-insensitive substring test; if several partitions match, the last one
                    // wins.
                    if (((String)queryObj["Antecedent"]).ToLower().Contains(device.ToLower().Trim(new char[] { '\\' })))
                    {
                        dependent = (String)queryObj["Dependent"];
                    }
                }

                //Select * From Win32_LogicalDiskToPartition
                using ManagementObjectSearcher searcher3 = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_LogicalDiskToPartition");
                using ManagementObjectCollection logicalDisks = searcher3.Get();

                foreach (ManagementObject queryObj in logicalDisks)
                {
                    // Exact string comparison with the partition path taken from the previous
                    // query.
                    if ((String)queryObj["Antecedent"] == dependent)
                    {
                        driveLetter = (String)queryObj["Dependent"];
                        // The Dependent path quotes the disk id, as in
                        // Win32_LogicalDisk.DeviceID="E:", so the piece after the first quote,
                        // "E:", is kept.
                        driveLetter = driveLetter.Split(new char[] { '"' })[1];
                    }
                }

                // A drive without a serial number counts as not found, like a missing drive or
                // letter.
                if (device == "" || driveLetter == "" || serialNumber == "")
                {
                    return '\0';
                }


                Trace.WriteLine("device: " + device);
                Trace.WriteLine("dependent: " + dependent);
                Trace.WriteLine("drive letter: " + driveLetter);
                Trace.WriteLine("serial number: " + serialNumber);
                // The duplicate check runs only after a letter was found, so the warning appears
                // only when the lookup otherwise succeeded.
                if (found > 1)
                {
                    MessageBox.Show("There are: " + found + " " + name + " devices connected to your computer.\nPlease disconnect " + (found - 1) + " " + name + " devices to continue.");
                    return '\0';
                }

                // The first character of "E:" gives 'E'.
                return driveLetter.First();
            }
            catch (Exception e)
            {
                Trace.WriteLine("An error occurred while querying for WMI data:\n" + e.ToString());
                return '\0';
            }
        }

        /// <summary>
        /// Marks the upload as running, then copies each queued song on a new thread.
        /// PerItemCallback runs after every song and onFinish at the end, both through
        /// Dispatcher.Invoke, so they run on the UI thread while the worker waits. Add refuses new
        /// songs while uploadingData is set, so the queue stays fixed during the copy.
        /// </summary>
        public void UploadAsync(Action onFinish, Action PerItemCallback)
        {
            uploadingData = true;
            Trace.WriteLine("Uploading " + songsToAdd.Count);
            Thread t = new Thread(() =>
            {

                Trace.WriteLine("Uploading " + songsToAdd.Count);
                // Song count taken at the start, used as the divisor of the percentage.
                int count = songsToAdd.Count;

                int lastPercent = 0;
                for (int i = 0; i < songsToAdd.Count; i++)
                {
                    // Null means the conversion failed; that song is logged and skipped.
                    SongData data = songsToAdd[i].GetConvertedVersion();
                    if (data != null)
                    {
                        String dest = pathPrefix + data.path;
                        // A file already at the destination is kept, not overwritten.
                        if (!File.Exists(dest))
                        {
                            // For example, parentPath "C:\Music\" and path "Album\song.mp3" give
                            // "C:\Music\Album\song.mp3".
                            String src = data.parentPath + data.path;
                            // data.path may include folders below the drive root, so they are
                            // created first. For example, "E:\" + "Album\song.mp3" needs E:\Album.
                            // A copy that fails, on a full or unplugged player, is logged and skipped.
                            try
                            {
                                Directory.CreateDirectory(Directory.GetParent(dest).FullName);
                                File.Copy(src, dest);
                                Trace.WriteLine("Uploaded: " + data.Name);
                            }
                            catch (Exception e)
                            {
                                Trace.WriteLine(data.Name + " failed to upload\n" + e);
                            }
                        }



                        if (lastPercent != (int)((i * 100f) / count))
                        {
                            lastPercent = (int)((i * 100f) / count);
                        }


                    }
                    else
                    {
                        Trace.WriteLine(songsToAdd[i].toConvert.Name + " failed to convert");
                    }

                    // Called for failed conversions as well, so the progress count reaches the
                    // queue length.
                    Application.Current.Dispatcher.Invoke(PerItemCallback);

                }
                // Cleared before onFinish runs, so onFinish can start another upload.
                uploadingData = false;
                Application.Current.Dispatcher.Invoke(onFinish);
            })
            ;
            t.Start();
        }

        /// <summary>
        /// Returns at once if the tab already exists, so repeated refreshes while connected build
        /// nothing twice. Otherwise it builds the tab with the header as child 0 and a scan message
        /// as child 1, queues the drive scan and adds the tab to the main window.
        /// </summary>
        public void OnConnected()
        {
            if (!isInited)
            {
                isInited = true;
            }
            else
            {
                return;
            }
            Trace.WriteLine(name + " connected, running onConnect()");
            tab = new TabItem();
            tab.Header = name;

            ScrollViewer scrollViewer = new ScrollViewer();

            content = new StackPanel();
            content.Orientation = Orientation.Vertical;


            // The header has to be child 0, because BuildPlaylist replaces child 1.
            content.Children.Add(DeviceTabHeader());

            tab.Content = scrollViewer;
            scrollViewer.Content = content;

            TextBlock scanMsg = new TextBlock();
            scanMsg.Text = "Searching your " + name + " for music.\nPlease wait....";
            scanMsg.HorizontalAlignment = HorizontalAlignment.Center;
            scanMsg.VerticalAlignment = VerticalAlignment.Center;

            content.Children.Add(scanMsg);

            // InvokeAsync queues the scan, so it does not run inside this call.
            Application.Current.Dispatcher.InvokeAsync(BuildPlaylist);

            dm.main.AddPlaylistTabSecondLast(tab, false);
        }
        /// <summary>
        /// Scans the drive root with MusicSearcher; when the playlist arrives it stores it, swaps
        /// child 1 of the tab content for a heading and the song view, refreshes the info text and
        /// queues the back-up step. It runs on connect and again after a clear or an upload.
        /// </summary>
        private void BuildPlaylist()
        {
            MusicSearcher searcher = new MusicSearcher(dm.main, pathPrefix);
            searcher.SearchAsync(new Action<Playlist>((Playlist playlist) =>
            {
                this.deviceMusic = playlist;
                StackPanel playlists = new StackPanel();
                playlists.Orientation = Orientation.Vertical;
                TextBlock head = new TextBlock();
                head.Text = "Music currently on your " + name + "\nNOTE: Songs may not appear in the correct order.";
                head.HorizontalAlignment = HorizontalAlignment.Center;
                head.VerticalAlignment = VerticalAlignment.Center;
                playlists.Children.Add(head);
                playlists.Children.Add(deviceMusic.GetSongView(false));
                // Removing index 1 and then adding keeps the song list at index 1, so later scans
                // replace it again.
                this.content.Children.RemoveAt(1);
                this.content.Children.Add(playlists);
                UpdateDeviceInfoText();
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    dm.main.computerMusicManager.EnsureSongsAreOnComputer(this);
                });


            }
            ), false);
        }

        /// <summary>
        /// Writes only once both the header's text block and the scanned playlist exist; the status
        /// line depends on isBackedUp.
        /// </summary>
        public void UpdateDeviceInfoText()
        {
            if (deviceInfo != null && deviceMusic != null)
            {
                deviceInfo.Text = "Songs On Device: " + deviceMusic.totalSongs;
                if (isBackedUp)
                {
                    deviceInfo.Text += "\nYour " + name + " has been backed up successfully!";
                }
                else
                {
                    deviceInfo.Text += "\nYour " + name + " has NOT been backed up.";
                }
            }
        }
        /// <summary>
        /// Does nothing unless the tab was built; clearing isInited lets the next connection build
        /// a new tab.
        /// </summary>
        public void OnDisconnect()
        {
            if (isInited)
            {
                Trace.WriteLine(name + " disconnected, running onDisconnect()");
                isInited = false;
                if (tab != null)
                {
                    dm.main.RemovePlaylistTab(tab);
                }
                // The removed tab's header no longer follows the playlists.
                headerCallbacks.ForEach(callback => dm.main.playlistManager.RemovePlaylistChangeCallback(callback));
                headerCallbacks.Clear();

            }
        }

        /// <summary>
        /// Every overload ends in Add(SongData), and each song is checked on its own; when space
        /// runs out, later and smaller songs may still be queued.
        /// </summary>
        public void Add(ISongContainer toAdd)
        {
            List<SongData> data = toAdd.GetSongsOrdered();
            for (int i = 0; i < data.Count; i++)
            {
                Add(data[i]);
            }
        }
        public void Add(List<SongData> data)
        {
            for (int i = 0; i < data.Count; i++)
            {
                Add(data[i]);
            }
        }
        public void Add(SongData toAdd)
        {
            // Refused while uploading, so the list the worker thread is reading never changes.
            if (!uploadingData && CheckSpaceRequirements(toAdd))
            {
                // The ticket asks for conversion when the song's extension or bitrate is not
                // accepted, with the first supported format as target.
                this.songsToAdd.Add(new SongConverterTicket(toAdd, !IsValidFormat(toAdd), supportedFormats[0]));
                UpdateDeviceInfoText();
                bytesToAdd += toAdd.fileSizeBytes;
            }
            else
            {
                Trace.WriteLine(toAdd.Name + " will not fit or " + name + " is alread uploading");
            }
        }

        /// <summary>
        /// Strict comparison of source sizes. For example, 100 MB free, 60 MB queued and a 40 MB
        /// song give 100 &lt; 100, so the song is rejected.
        /// </summary>
        private bool CheckSpaceRequirements(SongData data)
        {
            return data.fileSizeBytes + this.bytesToAdd < this.bytesFree;
        }

        /// <summary>
        /// Only the first format with a matching extension is checked; a case-sensitive miss such
        /// as ".MP3" gives false, so the song is converted. An .mp3 at 256 kbps passes the 32–320
        /// range, while one at 400 kbps fails.
        /// </summary>
        private bool IsValidFormat(SongData data)
        {
            for (int i = 0; i < this.supportedFormats.Count; i++)
            {
                if (data.extension == supportedFormats[i].extension)
                {
                    return supportedFormats[i].IsValidFormat(data);
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the header grid: the info panel in the auto-width column 0 and the device image
        /// in the star column 1. Two callbacks are registered with the playlist manager and kept in
        /// headerCallbacks, so OnDisconnect can remove them.
        /// </summary>
        private UIElement DeviceTabHeader()
        {

            Border headerBorder = new Border
            {
                BorderThickness = new Thickness(0, 1, 0, 1),
                BorderBrush = dm.main.FindResource("GreyBrush") as Brush
            };

            Grid header = new Grid();
            header.Margin = new Thickness(0, 5, 0, 5);
            headerBorder.Child = header;

            ColumnDefinition coldef1 = new ColumnDefinition();
            coldef1.Width = new GridLength(1, GridUnitType.Auto);
            header.ColumnDefinitions.Add(coldef1);

            ColumnDefinition coldef2 = new ColumnDefinition();
            coldef2.Width = new GridLength(1, GridUnitType.Star);
            header.ColumnDefinitions.Add(coldef2);



            //Add image to header
            Image playlistImage = new Image();
            playlistImage.HorizontalAlignment = HorizontalAlignment.Left;
            playlistImage.Margin = new Thickness(15, 0, 15, 0);
            // The image path from util.GetDeviceImagePath is treated as a relative URI.
            playlistImage.Source = new BitmapImage(new Uri(util.GetDeviceImagePath(this.name), UriKind.Relative));
            playlistImage.Stretch = Stretch.Uniform;
            playlistImage.MaxWidth = 200;
            playlistImage.MaxHeight = 200;
            Grid.SetColumn(playlistImage, 1);
            header.Children.Add(playlistImage);


            //Add playlist info to header
            this.DeviceInfoBlock = new StackPanel();
            DeviceInfoBlock.Margin = new Thickness(15, 0, 0, 0);
            DeviceInfoBlock.HorizontalAlignment = HorizontalAlignment.Left;
            Grid.SetColumn(DeviceInfoBlock, 0);
            header.Children.Add(DeviceInfoBlock);

            TextBlock DeviceName = new TextBlock();
            DeviceName.Style = dm.main.FindResource("TextBlockH1Left") as Style;
            DeviceName.Text = "Your " + this.name;
            DeviceInfoBlock.Children.Add(DeviceName);

            this.deviceInfo = new TextBlock();
            this.deviceInfo.Style = dm.main.FindResource("TextBlockH3Left") as Style;
            this.deviceInfo.Margin = new Thickness(0, 10, 0, 10);
            UpdateDeviceInfoText();

            DeviceInfoBlock.Children.Add(deviceInfo);

            // A fresh combo box from the playlist manager, so its indexes match what
            // GetComboBoxPlaylist expects.
            this.selectionBoxCache = dm.main.playlistManager.GetPlaylistSelectionComboBox();
            headerCallbacks.Add(() =>
            {
                this.selectionBoxCache = dm.main.playlistManager.GetPlaylistSelectionComboBox();
            });
            DeviceInfoBlock.Children.Add(selectionBoxCache);

            Button uploadToDevice = new Button();

            uploadToDevice.Click += UploadSelectedPlaylist_Click;
            uploadToDevice.Content = "Upload Selected Playlist";
            uploadToDevice.Margin = new Thickness(0, 10, 0, 0);
            uploadToDevice.Padding = new Thickness(5);
            DeviceInfoBlock.Children.Add(uploadToDevice);

            Button clearDeviceButton = new Button();
            clearDeviceButton.Click += ClearDevice_Click;
            clearDeviceButton.Content = "Clear Device";
            clearDeviceButton.Margin = new Thickness(0, 5, 0, 10);
            clearDeviceButton.Padding = new Thickness(5);

            DeviceInfoBlock.Children.Add(clearDeviceButton);

            // Rebuilds the same info panel in this tab's grid and points deviceInfo and
            // selectionBoxCache at the new controls, so later status updates and uploads use them.
            headerCallbacks.Add(() =>
            {
                header.Children.Remove(DeviceInfoBlock);

                this.DeviceInfoBlock = new StackPanel();
                DeviceInfoBlock.Margin = new Thickness(15, 0, 0, 0);
                DeviceInfoBlock.HorizontalAlignment = HorizontalAlignment.Left;
                Grid.SetColumn(DeviceInfoBlock, 0);
                header.Children.Add(DeviceInfoBlock);

                TextBlock DeviceName = new TextBlock();
                DeviceName.Style = dm.main.FindResource("TextBlockH1Left") as Style;
                DeviceName.Text = "Your " + this.name;
                DeviceInfoBlock.Children.Add(DeviceName);

                this.deviceInfo = new TextBlock();
                this.deviceInfo.Style = dm.main.FindResource("TextBlockH3Left") as Style;
                this.deviceInfo.Margin = new Thickness(0, 10, 0, 10);
                UpdateDeviceInfoText();

                DeviceInfoBlock.Children.Add(deviceInfo);

                this.selectionBoxCache = dm.main.playlistManager.GetPlaylistSelectionComboBox();
                DeviceInfoBlock.Children.Add(selectionBoxCache);

                Button uploadToDevice = new Button();

                uploadToDevice.Click += UploadSelectedPlaylist_Click;
                uploadToDevice.Content = "Upload Selected Playlist";
                uploadToDevice.Margin = new Thickness(0, 10, 0, 0);
                uploadToDevice.Padding = new Thickness(5);
                DeviceInfoBlock.Children.Add(uploadToDevice);

                Button clearDeviceButton = new Button();
                clearDeviceButton.Click += ClearDevice_Click;
                clearDeviceButton.Content = "Clear Device";
                clearDeviceButton.Margin = new Thickness(0, 5, 0, 10);
                clearDeviceButton.Padding = new Thickness(5);
                DeviceInfoBlock.Children.Add(clearDeviceButton);
            });
            // Both callbacks are registered in list order, so the panel rebuild runs after the
            // combo box fetch.
            headerCallbacks.ForEach(dm.main.playlistManager.AddPlaylistChangeCallback);
            return headerBorder;
        }

        /// <summary>
        /// When not backed up, Yes only starts the back-up and deletes nothing, while No leads to a
        /// second confirmation before deleting. When backed up, one confirmation is enough.
        /// Deleting removes every file and folder under the drive root and then scans again.
        /// </summary>
        private void ClearDevice_Click(object sender, RoutedEventArgs e)
        {
            if (!isBackedUp)
            {
                if (MessageBox.Show("WARNING: You have not backed up the songs on your " + name + ".\n Would you like to back them up before clearing your device?", "MELNENIA Music Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    this.dm.main.computerMusicManager.EnsureSongsAreOnComputer(this);
                }
                else
                {
                    if (MessageBox.Show("Are you sure you want to delete EVERYTHING on your " + name + "?\nIt has NOT been backed up.", "MELNENIA Music Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                    {
                        DirectoryInfo di = new DirectoryInfo(pathPrefix);

                        foreach (FileInfo file in di.GetFiles())
                        {
                            file.Delete();
                        }
                        foreach (DirectoryInfo dir in di.GetDirectories())
                        {
                            dir.Delete(true);
                        }
                        BuildPlaylist();
                    }
                }
            }
            else if (MessageBox.Show("Are you sure you want to delete EVERYTHING on your " + name + "?", "MELNENIA Music Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                DirectoryInfo di = new DirectoryInfo(pathPrefix);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }
                BuildPlaylist();
            }
        }

        /// <summary>
        /// Maps the combo box index to a playlist, makes sure the player is backed up, asks for
        /// confirmation, wipes the drive, queues the playlist, shows a progress window and starts
        /// the upload. When the upload finishes, it clears the queue and scans the drive again.
        /// </summary>
        private void UploadSelectedPlaylist_Click(object sender, RoutedEventArgs e)
        {
            Playlist selectedPlaylist = dm.main.playlistManager.GetComboBoxPlaylist(selectionBoxCache.SelectedIndex);
            // Nothing is chosen, or the last upload still reads songsToAdd.
            if (selectedPlaylist == null || uploadingData)
                return;
            // The question below says the songs are backed up, so they are backed up first.
            if (!isBackedUp && deviceMusic != null)
                dm.main.computerMusicManager.EnsureSongsAreOnComputer(this);
            // If the back-up step has not set isBackedUp by the time it returns, the upload stops
            // here without a message.
            if (!isBackedUp)
                return;
            if (MessageBox.Show("You are about to upload " + selectedPlaylist.name + " to your " + name + "\nDoing so will delete everything currently on your " + name + "\nAll songs not already on your computer have been backed up.\nDo you want to continue loading " + selectedPlaylist.name + " onto your " + name, "MELNENIA Music Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                DirectoryInfo di = new DirectoryInfo(pathPrefix);

                foreach (FileInfo file in di.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo dir in di.GetDirectories())
                {
                    dir.Delete(true);
                }
                // The queue and its byte total start empty, so only the chosen playlist is copied.
                songsToAdd.Clear();
                bytesToAdd = 0;
                Add(selectedPlaylist);
                // The total is the queued count after Add, which can be smaller than the playlist
                // when space ran out.
                UploadProgressBar progress = new UploadProgressBar(songsToAdd.Count, 0, "Uploading " + songsToAdd.Count + " songs to " + name, "Waiting for first song to Convert....");
                progress.Show();
                // Both actions are called from the upload thread through the dispatcher.
                UploadAsync(new Action(() =>
                {
                    progress.Close();
                    songsToAdd.Clear();
                    bytesToAdd = 0;
                    BuildPlaylist();


                }), new Action(() =>
                {
                    progress.UpdateCurrentProgress();
                }));
            }
        }
    }


    /// <summary>
    /// An extension plus an inclusive range of bitrates in kbps that a player accepts without
    /// conversion.
    /// </summary>
    public class AudioFormat
    {

        public String extension;
        public int minKbps;
        public int maxKbps;
        public AudioFormat(String extension, int minKbps, int maxKbps)
        {
            this.extension = extension;
            this.minKbps = minKbps;
            this.maxKbps = maxKbps;
        }

        public bool IsValidFormat(SongData songdata)
        {
            // Both bounds are inclusive: with 32–320, a song at 320 kbps passes and one at 321
            // fails.
            return songdata.extension == extension && songdata.bitRateKbps >= minKbps && songdata.bitRateKbps <= maxKbps;

        }


    }
}
