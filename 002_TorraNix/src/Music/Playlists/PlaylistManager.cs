using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace TorraNix.Music.Playlists
{
    public class PlaylistManager
    {
        public static readonly string pathPrefix = ".\\playlists\\";
        public static readonly string extension = ".m3u";
        public MainWindow main;
        //we don't want to load the playlists saved on the disk all at once, thus the unloadedPlaylists
        //metadata folder allows for the search and retrieval of these playlists.
        private Dictionary<string, Playlist> loadedPlaylists;
        private List<PlaylistMetadata> unloadedPlaylists;
        private Playlist allSongs;
        private Action onPlaylistLoadFinished;
        private List<Action> playlistChangeCallbacks;

        //for storing the most recent activator of the context menu
        SongData mostRecentTarget;
        ISongContainer mostRecentTargetContainer;

        //for tab refreshing
        TabItem tabCache;
        Action refreshUI;
        public PlaylistManager(MainWindow window)
        {
            this.main = window;
            loadedPlaylists = new Dictionary<string, Playlist>();
            playlistChangeCallbacks = new List<Action>();
            // Registered first, so the management tab is rebuilt before any callback added later
            // runs.
            playlistChangeCallbacks.Add(RefreshTabItem);

            // Does nothing if the folder exists. It must come before the scan, because enumerating
            // a missing folder throws.
            Directory.CreateDirectory(pathPrefix);
            unloadedPlaylists = SearchForAllPlaylists();

            window.computerMusicManager.RegisterOnMusicRefresh(() =>
            {
                allSongs = window.computerMusicManager.musicFolderMusic;
            });

            //we must invoke this on the main thread, this should technically be done through a callback.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // Dispatcher.Invoke is synchronous, so the management tab exists and refreshUI is
                // set by the time the constructor returns.
                window.AddPlaylistTabLast(GetPlaylistManagementTab(), false);
            }));
        }

        //Add a callback, in addition to the current callbacks, that activates whenever the playlists are changed. 
        //A playlist change is considered when a playlist is either loaded or unloaded and has no disjoint with adding songs.
        public void AddPlaylistChangeCallback(Action callback) 
        {
            playlistChangeCallbacks.Add(callback);
        }

        public bool RemovePlaylistChangeCallback(Action callback) 
        { 
            if(playlistChangeCallbacks.Contains(callback))
            {
                playlistChangeCallbacks.Remove(callback);
                return true;
            }
            return false;
        }

        //activates all the change callbacks, this shouldn't be called in tight loops if possible as the callbacks could be heavy
        private void CallPlaylistChangeCallbacks()
        {
            // Count is read on every pass, so a callback added during the loop also runs in the
            // same pass.
            for (int i = 0; i < playlistChangeCallbacks.Count; i++)
            {
                playlistChangeCallbacks[i].Invoke();
            }
        }

        //Returns the total number of playlists found on disk, this should match the number of playlist tabs open unless something has failed bad.
        public int getPlaylistCount()
        {
            return unloadedPlaylists.Count + loadedPlaylists.Count;
        }

        //Load a playlist from disk through a string argument, will return null if the playlist could not be found.
        public Playlist LoadName(string name)
        {
            if (loadedPlaylists.ContainsKey(name))
            {
                return loadedPlaylists[name];
            }
            // A playlist read here is not added to loadedPlaylists and gets no metadata, so each
            // call reads the file again.
            if (File.Exists(pathPrefix + name + extension))
            {
                return LoadFromDisk(pathPrefix + name + extension);
            }
            return null;
        }

        //remove a playlist from the playlists loaded in memory and unloaded in disk - note this does not delete a playlist.
        public void Unload(string name)
        {
            // The playlist shows up as unloaded again when the change callbacks rebuild the
            // management tab, since the rebuild rescans the folder.
            if (loadedPlaylists.ContainsKey(name))
            {
                loadedPlaylists.Remove(name);
                CallPlaylistChangeCallbacks();
            }
        }

        //remove a playlist from the playlists loaded in memory and unloaded in disk and remove it's file on disk.
        public void Delete(Playlist playlist)
        {
            if(loadedPlaylists.ContainsKey(playlist.name))
            {
                loadedPlaylists.Remove(playlist.name);
            }
            unloadedPlaylists.RemoveAll(s => s.name == playlist.name);
            string toDelete = pathPrefix + playlist.name + extension;
            if (File.Exists(toDelete))
            {
                File.Delete(toDelete);
            }
            // refreshUI is set only once GetPlaylistManagementTab has run, which the constructor
            // does.
            refreshUI();
            CallPlaylistChangeCallbacks();
        }

        //attempt to try to add a fully loaded playlist to the loadedPlaylists section
        public bool TryAddPlaylist(Playlist toAdd)
        {
            // Rejects a name that is already open or that GetDeviceByName resolves, leaving disk
            // and tabs untouched. The device manager is made once the library has loaded.
            if (loadedPlaylists.ContainsKey(toAdd.name) || main.deviceManager?.GetDeviceByName(toAdd.name) != null)
            {
                return false;
            }
            // A new playlist is written to disk before registering, so the file exists under this
            // name when callbacks and the management tab look for it. One opened from disk has its
            // metadata and its file already, which keeps the songs that did not load.
            if (toAdd.metadata == null)
                Save(toAdd);
            loadedPlaylists.Add(toAdd.name, toAdd);
            main.AddPlaylistTabLast(toAdd.GetSongTab(toAdd.name, false), true);
            if(onPlaylistLoadFinished != null)
            {
                // Null until LoadAllPlaylistsAsync has stored a callback.
                Application.Current.Dispatcher.Invoke(onPlaylistLoadFinished);
            }
            CallPlaylistChangeCallbacks();

            return true;
        }

        //save all the playlists loaded in memory, important with the updated playlist creation format
        public void SaveAllOpenPlaylists()
        {
            foreach(KeyValuePair<string, Playlist> kvp in loadedPlaylists)
            {
                Save(kvp.Value);
            }
        }

        //save a playlist to disk
        public void Save(Playlist toSave)
        {
            //create the m3u song list
            List<string> toWrite = new List<string> 
            { 
                "#EXTM3U",
                "#This playlist generated by the Harbor Sound Music Manager.",
                "#The following contains meta data for the ZALTATRA it should not interfere with any other programs"
            };

            List<SongData> unsorted = toSave.songsUnsorted;

            for(int i = 0; i < unsorted.Count; i++)
            {
                // The loaders depend on this exact pairing and order, metadata line first and file
                // line second. An extra line per song would shift every pair after it.
                toWrite.Add("#Parent Path|" + unsorted[i].parentPath + "|" + unsorted[i].ToString());
                toWrite.Add(unsorted[i].ToM3ULine());
            }

            File.WriteAllLines(pathPrefix + toSave.name + extension, toWrite);
        }

        //Creates a context menu that activates when a song is right clicked on that allows the right clicked song to be added
        //to any open or unopen playlist.
        public void ActivateAddSongContextMenu(UIElement toTarget, ISongContainer targetedContainer)
        {
            //create the context menu
            ContextMenu cm = new ContextMenu();
            cm.PlacementTarget = toTarget;
            cm.IsOpen = true;
            MenuItem item = new MenuItem();
            item.Header = "New Playlist";
            item.Click += NewPlaylist_Click;
            //populate it
            //first addd the new playlist option

            mostRecentTarget = null;
            mostRecentTargetContainer = targetedContainer;

            //then add seperator
            cm.Items.Add(item);
            cm.Items.Add(new Separator());

            // Names listed as loaded, so the unloaded section below does not show the same
            // playlist twice.
            HashSet<string> loaded = new HashSet<string>();
            using (IEnumerator<KeyValuePair<string, Playlist>> enumer = loadedPlaylists.OrderBy(key => key.Key).GetEnumerator())
            {
                while (enumer.MoveNext())
                {
                    KeyValuePair<string, Playlist> kvp = enumer.Current;
                    MenuItem loadedPlaylistSelection = new MenuItem();
                    loadedPlaylistSelection.Header = kvp.Key;
                    loaded.Add(kvp.Key);
                    // kvp is declared inside the loop, so each handler keeps its own playlist
                    // rather than the last one enumerated.
                    loadedPlaylistSelection.Click += (sender, e) =>
                    {
                        kvp.Value.AddSongs(targetedContainer);
                    };
                    cm.Items.Add(loadedPlaylistSelection);
                }
            }

            //then add seperator if the playlists exist
            if (loadedPlaylists.Count > 0)
            {
                cm.Items.Add(new Separator());
            }

            //add these unloaded playlists
            for (int i = 0; i < unloadedPlaylists.Count; i++)
            {
                // Copied into a local declared per iteration, so each click handler opens its own
                // file and not whatever unloadedPlaylists[i] holds when clicked.
                string playlist = unloadedPlaylists[i].path;
                if (!loaded.Contains(util.GetPlaylistNameFromPath(playlist)))
                {
                    MenuItem playlistSelection = new MenuItem();
                    playlistSelection.Header = util.GetPlaylistNameFromPath(playlist);
                    playlistSelection.Click += (sender, e) =>
                    {
                        // Null when the name is already open or matches a device; in that case
                        // nothing is added.
                        Playlist p = AddPlaylist(playlist);
                        if (p != null)
                        {
                            p.AddSongs(targetedContainer);
                        }
                    };
                    cm.Items.Add(playlistSelection);
                }
            }
        }

        //Creates a context menu that is identical to the above best practice would have the above just call this on each of the contained songs
        public void ActivateAddSongContextMenu(UIElement toTarget, SongData targetedSong)
        {
            ContextMenu cm = new ContextMenu();
            cm.PlacementTarget = toTarget;
            cm.IsOpen = true;
            MenuItem item = new MenuItem();
            item.Header = "New Playlist";
            item.Click += NewPlaylist_Click;
            // NewPlaylist_Click checks the song before the container, so a song set here wins over
            // any container left from an earlier menu.
            mostRecentTarget = targetedSong;
            cm.Items.Add(item);
            cm.Items.Add(new Separator());

            using (IEnumerator<KeyValuePair<string, Playlist>> enumer = loadedPlaylists.OrderBy(key => key.Key).GetEnumerator())
            {
                while (enumer.MoveNext())
                {
                    KeyValuePair<string, Playlist> kvp = enumer.Current;
                    MenuItem loadedPlaylistSelection = new MenuItem();
                    loadedPlaylistSelection.Header = kvp.Key;
                    loadedPlaylistSelection.Click += (sender, e) =>
                    {
                        kvp.Value.AddSong(targetedSong);
                    };
                    cm.Items.Add(loadedPlaylistSelection);
                }
            }

            if (loadedPlaylists.Count > 0)
            {
                cm.Items.Add(new Separator());
            }

            for (int i = 0; i < unloadedPlaylists.Count; i++)
            {
                string playlist = unloadedPlaylists[i].path;
                if (loadedPlaylists.ContainsKey(util.GetPlaylistNameFromPath(playlist)))
                    continue;
                MenuItem playlistSelection = new MenuItem();
                playlistSelection.Header = util.GetPlaylistNameFromPath(playlist);
                playlistSelection.Click += (sender, e) =>
                {
                    Playlist p = AddPlaylist(playlist);
                    if (p != null)
                    {
                        p.AddSong(targetedSong);
                    }
                };
                cm.Items.Add(playlistSelection);
            }
        }

        //for main thread usage, get the playlist in the combo box selection
        List<string> ComboBoxPlaylists = new List<string>();
        /// <summary>
        /// The id is an index into ComboBoxPlaylists, so it only matches the items from the most
        /// recent GetPlaylistComboBoxItems or GetPlaylistSelectionComboBox call. Out-of-range ids
        /// give null.
        /// </summary>
        public Playlist GetComboBoxPlaylist(int id)
        {
            if(id >= 0 && id < ComboBoxPlaylists.Count)
            {
                return LoadName(ComboBoxPlaylists[id]);
            }
            return null;
        }

        //Get all the playlists that can be loaded
        public List<ComboBoxItem> GetPlaylistComboBoxItems()
        {
            // Cleared first so each index in ComboBoxPlaylists lines up with the returned item.
            // Loaded playlists come first, sorted by name, then unloaded ones in folder order,
            // skipping names already loaded.
            ComboBoxPlaylists.Clear();
            List<ComboBoxItem> ret = new List<ComboBoxItem>();

            HashSet<string> setRep = new HashSet<string>();
            foreach (KeyValuePair<string, Playlist> kvp in loadedPlaylists.OrderBy(key => key.Key))
            {
                setRep.Add(kvp.Key);
                ComboBoxItem item = new ComboBoxItem();
                item.Content = kvp.Key;
                ComboBoxPlaylists.Add(kvp.Key);
                ret.Add(item);
            }
            for (int i = 0; i < unloadedPlaylists.Count; i++)
            {
                if (!setRep.Contains(unloadedPlaylists[i].name))
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = unloadedPlaylists[i].name;
                    ComboBoxPlaylists.Add(unloadedPlaylists[i].name);
                    ret.Add(item);
                }
            }
            return ret;
        }

        public ComboBox GetPlaylistSelectionComboBox()
        {
            ComboBoxPlaylists.Clear();
            ComboBox toReturn = new ComboBox();
            toReturn.Text = "Select Playlist to upload";

            HashSet<string> setRep = new HashSet<string>();
            foreach(KeyValuePair<string, Playlist> kvp in loadedPlaylists.OrderBy(key => key.Key))
            {
                setRep.Add(kvp.Key);
                ComboBoxItem item = new ComboBoxItem();
                item.Content = kvp.Key;
                ComboBoxPlaylists.Add(kvp.Key);
                toReturn.Items.Add(item);
            }
            for(int i = 0;i < unloadedPlaylists.Count; i++)
            {
                if(!setRep.Contains(unloadedPlaylists[i].name))
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = unloadedPlaylists[i].name;
                    ComboBoxPlaylists.Add(unloadedPlaylists[i].name);
                    toReturn.Items.Add(item);
                }
            }
            return toReturn;
        }
        private void NewPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (mostRecentTarget != null)
            {
                NewPlaylistDialog npd = new NewPlaylistDialog(this, mostRecentTarget);
                npd.ShowDialog();
                return;
            }
            if(mostRecentTargetContainer != null)
            {
                NewPlaylistDialog npd = new NewPlaylistDialog(this, mostRecentTargetContainer);
                npd.ShowDialog();
                return;
            }
        }

        public void RefreshTabItem()
        {
            if(tabCache != null && refreshUI != null)
            {
                tabCache.Content = null;
                refreshUI();
            }
        }

        //Creates the playlist tab which contains both the loaded and unloaded playlists and is refreshable
        //Technically this system could be expanded to add any tab refreshable.
        public TabItem GetPlaylistManagementTab()
        {
            if (tabCache == null)
            {
                tabCache = new TabItem();
            }

            // Rebuilding reuses tabCache, so the tab already placed in the window gets new content
            // instead of a second tab being added.
            refreshUI = () =>
            {
                GetPlaylistManagementTab();
            };

            // Rescans the folder on every rebuild so files added or removed on disk appear. Names
            // already loaded are left out of the unloaded list.
            unloadedPlaylists = SearchForAllPlaylists();
            tabCache.Header = "Playlists";
            ScrollViewer sv = new ScrollViewer();
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Vertical;
            sv.Content = sp;
            tabCache.Content = sv;

            sp.Children.Add(PlaylistMetadata.GetHeaderHeader());

            foreach (KeyValuePair<string, Playlist> kvp in loadedPlaylists)
            {
                Playlist playlist = kvp.Value;
                // Playlists read through the one-argument LoadFromDisk have no metadata, so it is
                // built here from the expected file path.
                if (playlist.metadata == null)
                {
                    playlist.metadata = new PlaylistMetadata(this, pathPrefix + playlist.name + extension);
                }
                sp.Children.Add(playlist.metadata.GetHeader(() => 
                {
                    playlist.CloseTab();
                }, "Close"));
            }

            for (int i = 0; i < unloadedPlaylists.Count; i++)
            {
                PlaylistMetadata metadata = unloadedPlaylists[i];
                sp.Children.Add(
                    metadata.GetHeader(() =>
                {
                    AddPlaylist(metadata);
                }, "Open"));
            }
            return tabCache;
        }

        //Add a playlist from a given metadata class
        private Playlist AddPlaylist(PlaylistMetadata playlist)
        {
            Playlist p = LoadFromDisk(playlist.path, playlist.name);
            if (TryAddPlaylist(p))
            {
                if(unloadedPlaylists.Contains(playlist))
                {
                    unloadedPlaylists.Remove(playlist);
                }
                CallPlaylistChangeCallbacks();
                return p;
            }
            return null;
        }

        //opens a playlist as a child tab
        private Playlist AddPlaylist(string playlist)
        {
            Playlist p = LoadFromDisk(playlist, util.GetPlaylistNameFromPath(playlist));
            if (TryAddPlaylist(p))
            {
                // Removes by path, so any entry for this file goes even if its metadata object is
                // a different instance.
                unloadedPlaylists.RemoveAll(x => x.path == playlist);
                CallPlaylistChangeCallbacks();
                return p;
            }
            return null;
        }

        //load a playlist from disk, this function is expensive and can stall the program for minutes for large playlists
        private Playlist LoadFromDisk(string path, string name)
        {
            //combined songs folder loading method
            string[] all = File.ReadAllLines(path);

            SongDataBuilder db = new SongDataBuilder();
            List<SongData> songs = new List<SongData>();
            db.SetOnSongFinished((SongData song) =>
            {
                if(song != null)
                {
                    songs.Add(song);
                }
            });

            for (int i = 3; i < all.Length; i += 2)
            {
                string meta = all[i];
                string filePath = all[i + 1];
                // Songs the builder reports as null are dropped, so the playlist can hold fewer
                // songs than the file lists.
                db.EnqueueSongTrace(BuildSongTrace(meta, filePath));
            }
            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            db.Process();
            timer.Stop();
            Playlist p = new Playlist(this);
            // Elapsed time is logged in seconds, so 2500 ms shows as 2.5.
            System.Diagnostics.Trace.WriteLine("Total Songs Loaded " + songs.Count + " in: " + timer.ElapsedMilliseconds / 1000d);

            foreach (SongData song in songs)
            {
                p.AddSong(song);
            }

            //load name and metadata
            p.name = name;
            p.metadata = new PlaylistMetadata(this, path);
            return p;
        }

        private Playlist LoadFromDisk(string path)
        {
            //combined songs folder loading method
            string[] all = File.ReadAllLines(path);

            SongDataBuilder db = new SongDataBuilder();
            List<SongData> songs = new List<SongData>();
            db.SetOnSongFinished((SongData song) =>
            {
                if (song != null)
                {
                    songs.Add(song);
                }
            });

            // Same layout as the other LoadFromDisk: three header lines, then metadata and file
            // lines in pairs.
            for (int i = 3; i < all.Length; i += 2)
            {
                string meta = all[i];
                string filePath = all[i + 1];
                db.EnqueueSongTrace(BuildSongTrace(meta, filePath));
            }
            var timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            db.Process();
            timer.Stop();
            Playlist p = new Playlist(this);
            p.name = util.GetPlaylistNameFromPath(path);
            System.Diagnostics.Trace.WriteLine("Total Songs Loaded " + songs.Count + " in: " + timer.ElapsedMilliseconds / 1000d);

            foreach (SongData song in songs)
            {
                p.AddSong(song);
            }
            return p;
        }

        //interpret a songTrace from the meta data line and the associated audio file
        //Note that the extra redundant data used here should be overhauled to match that of the actual song trace object
        private SongTrace BuildSongTrace(string meta, string path)
        {
            // The metadata line reads "#Parent Path|parent|song", so field 1 is the parent path
            // and the song text after it is not used.
            string parentPath = meta.Split('|')[1];
            return new SongTrace(new FileInfo(path), parentPath);
        }
       
        //This function searches the current playlist folder for all .m3u files and saves them unloaded 
        public List<PlaylistMetadata> SearchForAllPlaylists()
        {
            List<PlaylistMetadata> toReturn = new List<PlaylistMetadata>();
            var enumeration = Directory.EnumerateFiles(pathPrefix);
            foreach (string path in enumeration)
            {
                if (path.EndsWith(extension))
                {
                    // Exact, case-sensitive comparison with the path as EnumerateFiles builds it
                    // from pathPrefix. Only this spelling of AllMusic.m3u is skipped.
                    if (path != ".\\playlists\\AllMusic.m3u")
                    {
                        string name = util.GetPlaylistNameFromPath(path);
                        // Skips files whose derived name is empty, and names already loaded.
                        if (name != "" && !loadedPlaylists.ContainsKey(name))
                        {
                            toReturn.Add(new PlaylistMetadata(this, path));
                        }
                    }
                }
            }
            return toReturn;
        }

        //asyncrohonously load all playlists from the associated folder. This function loads all open playlists and is called a single time with a callback to refresh the window with all open playlists when it finishes.
        public void LoadAllPlaylistsAsync(Action onPlaylistLoadFinished)
        {
            this.onPlaylistLoadFinished = onPlaylistLoadFinished;
            Thread toComplete = new Thread(() =>
            {
                var enumeration = Directory.EnumerateFiles(pathPrefix);
                foreach (string path in enumeration)
                {
                    if (path.EndsWith(extension))
                    {
                        if (path != ".\\playlists\\AllMusic.m3u")
                        {
                            Playlist playlist = LoadFromDisk(path);
                            if (playlist != null)
                            {
                                // Strips the folder prefix and the extension from the path
                                // EnumerateFiles builds from pathPrefix. For example
                                // ".\playlists\Rock.m3u" gives "Rock" (12 characters of prefix, 4
                                // of extension).
                                playlist.name = path.Substring(pathPrefix.Length);
                                playlist.name = playlist.name.Substring(0, playlist.name.Length - extension.Length);
                                // WPF controls must be created on the UI thread, so the tab is
                                // built inside Dispatcher.Invoke. This also blocks the loader
                                // thread until the tab is added. The playlist is registered there
                                // too, where the user opens playlists; one already opened stays.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    if (loadedPlaylists.TryAdd(playlist.name, playlist))
                                        main.AddPlaylistTabLast(playlist.GetSongTab(playlist.name, false), false);
                                });
                            }
                        }
                    }
                }
                // Both run on the UI thread only after every file in the folder has been read, the
                // load callback first and then the change callbacks.
                Application.Current.Dispatcher.Invoke(this.onPlaylistLoadFinished);
                Application.Current.Dispatcher.Invoke(CallPlaylistChangeCallbacks);
            });
            toComplete.Start();
        }
    }
}
