using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorraNix.Chunks;
using TorraNix.Devices;
using TorraNix.FilesChunks;
using TorraNix.MibeBex;
using TorraNix.MibeBex.ClientSession;
using TorraNix.Music;
using TorraNix.Music.Player;
using TorraNix.Music.Playlists;

namespace TorraNix
{
    /// <summary>
    /// The music library, playlists, players and phone as tabs, with the player's controls below.
    /// </summary>
    public partial class MainWindow : Window, SocketOnConnectionChanged
    {
        public PlaylistManager playlistManager;
        public ComputerMusicManager computerMusicManager;
        public DeviceManager deviceManager;
        public MusicPlayer musicPlayer;
        public ManagedDispatcher managedDispatcher;

        private ClientService phone;
        /// <summary>
        /// Set once the phone's tabs are built. They are built only on the first connect and keep
        /// the same ClientService afterwards.
        /// </summary>
        private bool phoneChunksShown;
        /// <summary>
        /// Set while the user holds the progress slider, so the player's updates don't move it.
        /// </summary>
        private bool seeking;
        /// <summary>
        /// Set on close, so a device start still queued on the dispatcher does nothing.
        /// </summary>
        private bool closed;

        public MainWindow()
        {
            InitializeComponent();
            managedDispatcher = new ManagedDispatcher();
            computerMusicManager = new ComputerMusicManager(this);
            playlistManager = new PlaylistManager(this);
            musicPlayer = new MusicPlayer(this);
            // The slider handles a press on its track itself, so the handler must see handled presses.
            ProgressSlider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Progress_MouseDown), true);
            // The cached library arrives on a worker thread, so the tab is built on the dispatcher.
            computerMusicManager.RegisterOnMusicRefresh(() => Dispatcher.InvokeAsync(ShowAllMusic));
        }

        /// <summary>
        /// The window's handle exists from here on, which the device notifications need.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The library and playlists load off the UI thread, so the window shows while they
            // load.
            managedDispatcher.InvokeOutsideUIThread(() =>
            {
                computerMusicManager.RefreshData(true);
                // A player's songs are checked against the library, so players are looked for
                // only once it has loaded.
                Dispatcher.InvokeAsync(StartDeviceManager);
                playlistManager.LoadAllPlaylistsAsync(() => { });
            });
        }

        private void StartDeviceManager()
        {
            // The start was queued from a worker thread and can run after the window closed.
            // Starting then would leave a manager that OnClose never stops.
            if (!closed)
            {
                deviceManager = new DeviceManager(this);
                deviceManager.OnInit();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            closed = true;
            playlistManager.SaveAllOpenPlaylists();
            // Null when the window closed before the device manager was started.
            deviceManager?.OnClose();
        }

        private void ShowAllMusic()
        {
            TabItem allMusic = computerMusicManager.musicFolderMusic.GetArtistTab();
            // Runs after each library refresh. The tab is inserted and selected only when it is
            // not already shown, so a later refresh keeps the user's selection.
            if (!Tabs.Items.Contains(allMusic))
            {
                Tabs.Items.Insert(0, allMusic);
                allMusic.IsSelected = true;
            }
        }

        public void AddPlaylistTabLast(TabItem tab, bool select)
        {
            Tabs.Items.Add(tab);
            if (select)
            {
                tab.IsSelected = true;
            }
        }

        public void AddPlaylistTabSecondLast(TabItem tab, bool select)
        {
            // Puts the tab before the current last one: with 5 tabs it goes in at index 4. With no
            // tabs, Max keeps the index at 0.
            Tabs.Items.Insert(Math.Max(Tabs.Items.Count - 1, 0), tab);
            if (select)
            {
                tab.IsSelected = true;
            }
        }

        public void RemovePlaylistTab(TabItem tab)
        {
            Tabs.Items.Remove(tab);
        }

        public void SetVolume(double volume)
        {
            VolumeSlider.Value = volume;
        }

        public void SetSongProgress(TimeSpan position, TimeSpan length)
        {
            if (!seeking)
            {
                // The slider runs from 0 to 100, so 90 s of a 180 s song gives 50.
                ProgressSlider.Value = position.TotalSeconds / length.TotalSeconds * 100;
            }
            // Shows minutes and seconds only. Hours are not shown, so 1:02:03 reads 2:03.
            SongPosition.Text = position.ToString(@"m\:ss");
            SongLength.Text = length.ToString(@"m\:ss");
        }

        public void SetNowPlayingText(string name, string artist)
        {
            // An empty name means nothing is playing, and it clears the line.
            NowPlaying.Text = name == "" ? "" : name + " By: " + artist;
        }

        public void SetPlayPauseState(bool isPaused)
        {
            // The button shows the action it takes: a play triangle while paused, two bars while
            // playing.
            PlayPauseButton.Content = isPaused ? "\u25B6" : "\u275A\u275A";
        }

        public void SetMuted(bool muted)
        {
            MuteButton.Content = muted ? "Unmute" : "Mute";
        }

        private void Volume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // MusicPlayer's constructor sets the first volume before musicPlayer is assigned.
            musicPlayer?.SetVolume(e.NewValue, false);
        }

        private void Progress_MouseDown(object sender, MouseButtonEventArgs e)
        {
            seeking = true;
        }

        private void Progress_MouseUp(object sender, MouseButtonEventArgs e)
        {
            seeking = false;
            // Sends the slider's 0 to 100 value, read once the press ends.
            musicPlayer.SetProgress(ProgressSlider.Value);
        }

        private void PlayPause_Click(object sender, RoutedEventArgs e)
        {
            musicPlayer.PlayPause();
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            musicPlayer.SkipBackward();
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            musicPlayer.SkipForward();
        }

        private void Shuffle_Click(object sender, RoutedEventArgs e)
        {
            musicPlayer.Shuffle();
        }

        private void Loop_Click(object sender, RoutedEventArgs e)
        {
            musicPlayer.Loop();
        }

        private void Mute_Click(object sender, RoutedEventArgs e)
        {
            musicPlayer.Mute();
        }

        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed so spaces around a pasted address still parse. FromString gives null for
            // text it can't read.
            ConnectionToken token = ConnectionToken.FromString(PhoneAddress.Text.Trim());
            if (token == null)
            {
                MessageBox.Show("\"" + PhoneAddress.Text + "\" is not a phone address.\nEnter it as ip:port, for example 192.168.1.20:5555.", "Phone");
                return;
            }
            // Locked so a second ClientService isn't made while this one runs. Only the close
            // action below unlocks them, and only if the phone never connected.
            ConnectButton.IsEnabled = false;
            PhoneAddress.IsEnabled = false;
            PhoneStatus.Content = "Connecting to " + token + "...";
            phone = new ClientService(token);
            // Registered before Start so the first connect reaches this window.
            phone.connectionManager.RegisterBroadcastReceiver(this);
            // The close action comes from the link's thread, so the controls are changed on the
            // dispatcher.
            phone.connectionManager.RegisterOnClose(() => Dispatcher.InvokeAsync(() =>
            {
                PhoneStatus.Content = "The phone at " + token + " could not be reached.";
                // A phone that never answered can be replaced by another address.
                if (!phoneChunksShown)
                {
                    ConnectButton.IsEnabled = true;
                    PhoneAddress.IsEnabled = true;
                }
            }));
            phone.connectionManager.Start();
        }

        /// <summary>
        /// The chunks send their first requests as they are made, so they wait for the link.
        /// </summary>
        public void onConnect()
        {
            Dispatcher.InvokeAsync(() =>
            {
                // onConnect is called from the link's thread.
                PhoneStatus.Content = "Connected to " + phone.token;
                if (!phoneChunksShown)
                {
                    phoneChunksShown = true;
                    InfoHost.Content = new InfoChunk(phone);
                    FavoritesHost.Content = new FavoritesChunk(phone);
                    AppsHost.Content = new AppsChunk(phone);
                    RemoteHost.Content = new RemoteChunk(phone);
                    FilesHost.Content = new Files(this, phone);
                    phone.RequestUpdate();
                }
            });
        }

        public void onDisconnect()
        {
            Dispatcher.InvokeAsync(() => PhoneStatus.Content = "Not connected to " + phone.token);
        }
    }
}
