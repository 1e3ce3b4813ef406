/*
 * Keeps a playlist's songs in two forms: an artist-keyed tree (artist, then album, then songs) and
 * a flat list in insertion order, and builds the WPF views that show them. AddSong and Dedup keep
 * both forms and the cached song count in step. GetSongsOrdered is the single read path: it
 * returns either a list rebuilt from the tree in artist-key order or the flat list itself. The tab
 * builders share one cached TabItem and record a rebuild action that RefreshTabItem replays after
 * each added song. The drag-and-drop song lists report reorders through OrderUpdated, which moves
 * the matching entry in the flat list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Linq.Expressions;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Markup;
using System.Threading.Tasks;
using System.Windows.Media;

namespace TorraNix.Music.Playlists
{
    /// <summary>
    /// A structure for storing the actual Artist => Album => SongData heirarchy inside of each playlist.
    /// </summary>
    public class Playlist : ISongContainer
    {
        // Playlist vars.
        public string name = "";
        /// <summary>
        /// Songs grouped by artist name; the sorted view walks this dictionary ordered by its key,
        /// and each Artist holds an Albums dictionary keyed by album.
        /// </summary>
        public Dictionary<string, Artist> artists;
        /// <summary>
        /// Flat list in insertion order. When isSorted is false, GetSongsOrdered hands out this
        /// same instance, and OrderUpdated reorders it in place.
        /// </summary>
        public List<SongData> songsUnsorted;
        /// <summary>
        /// Chooses which form GetSongsOrdered returns; it defaults to false, so a new playlist
        /// shows songs in insertion order.
        /// </summary>
        public bool isSorted;
        /// <summary>
        /// Cached count, raised by AddSong, reset by Dedup and overwritten by GetPlaylistHeader;
        /// the add-all warning reads it.
        /// </summary>
        public int totalSongs;

        public PlaylistMetadata metadata;
        public PlaylistManager pm;

        /// <summary>
        /// The one TabItem shared by GetTab, GetArtistTab and GetSongTab; each call replaces its
        /// Content and Header instead of making a new tab.
        /// </summary>
        private TabItem tabCache;
        /// <summary>
        /// Rebuild action saved by GetTab or GetSongTab with their arguments; RefreshTabItem runs
        /// it, and CloseTab clears it.
        /// </summary>
        private Action refreshUI;

        /// <summary>
        /// Index carried by the last collection-change notification, or -1 when none is pending;
        /// OrderUpdated pairs a removal's index with the following insertion.
        /// </summary>
        private int lastOldPos = -1;
        private int lastNewPos = -1;

        private bool AddPressed;

        /// <summary>
        /// The plus button of the most recent non-edit header; the add-all handler restyles it and
        /// anchors the context menu on it.
        /// </summary>
        private Button AddButton;

        /// <summary>
        /// Creates a new empty playlist.
        /// </summary>
        public Playlist(PlaylistManager pm)
        {
            this.pm = pm;
            artists = new Dictionary<string, Artist>();
            songsUnsorted = new List<SongData>();
        }

        /// <summary>
        /// Creates a new playlist with given property dictionaries.
        /// </summary>
        /// <param name="artists"></param>
        /// <param name="totalSongs"></param>
        public Playlist(PlaylistManager pm, Dictionary<string, Artist> artists, int totalSongs) 
        { 
            this.pm = pm;
            this.artists = artists;
            // The count is taken as passed, not checked against the dictionary; GetPlaylistHeader
            // later replaces it with the real list size.
            this.totalSongs = totalSongs;
            // Builds the flat list from the tree in artist-key order. For example, artists "B" and
            // "A" give A's songs, then B's. These songs do not get parentPlaylist set here.
            songsUnsorted = artists.OrderBy(key => key.Key).SelectMany(artist => artist.Value.GetSongsOrdered()).ToList();
        }

        /// <summary>
        /// Gets a sorted list of all the songs in the playlist.
        /// </summary>
        /// <returns></returns>
        public List<SongData> GetSongsOrdered()
        {
            // The sorted branch builds a fresh list on every call, so changes to it do not reach
            // the playlist. The unsorted branch returns the live field.
            if (isSorted)
            {
                List<SongData> songsSorted = new List<SongData>();
                // Artists come in key order, and each Artist orders its own songs, so the result
                // is grouped by artist.
                foreach (var artist in artists.OrderBy(key => key.Key))
                {
                    songsSorted.AddRange(artist.Value.GetSongsOrdered());
                }

                return songsSorted;
            }
            else
            {
                return songsUnsorted;
            }
        }

        /// <summary>
        /// Adds the given song to the correct place in the playlist.
        /// </summary>
        public void AddSong(SongData toAdd)
        {
            if (toAdd == null) return;

            // Back-reference set before insertion so the song points to this playlist from then
            // on.
            toAdd.parentPlaylist = this;
            // The first song of an unseen artist creates its Artist entry, keyed by the song's
            // Artist string.
            if (!artists.ContainsKey(toAdd.Artist))
            {
                artists.Add(toAdd.Artist, new Artist(pm, toAdd.Artist));
            }
            artists[toAdd.Artist].AddSong(toAdd);
            // The song goes into both the tree and the flat list, keeping the two forms in step.
            songsUnsorted.Add(toAdd);
            totalSongs++;

            // Rebuilds the open tab, if any, so an AddSongs call over N songs rebuilds it N times.
            RefreshTabItem();
        }

        /// <summary>
        /// THIS DOES NOT REMOVE DUPLICATES!
        /// </summary>
        /// <param name="toAdd"></param>
        public void AddSongs(ISongContainer toAdd)
        {
            // Songs are added in the source container's own order and go through AddSong one by
            // one, so each gets the back-reference and the counter update.
            List<SongData> songsToAdd = toAdd.GetSongsOrdered();
            for (int i = 0; i < songsToAdd.Count; i++)
            {
                AddSong(songsToAdd[i]);
            }
        }

        /// <summary>
        /// Returns true if the given song is already present in the playlist. Equality determined by ONLY artist, album and name field!
        /// </summary>
        public bool ContainsSongData(SongData song)
        {
            // Walks artist, then album; a missing key at either level returns false without
            // reaching the song check. The final test is the album's songs.Contains, so the match
            // follows SongData's own equality.
            if (artists.ContainsKey(song.Artist))
            {
                if (artists[song.Artist].Albums.ContainsKey(song.Album))
                {
                    if (artists[song.Artist].Albums[song.Album].songs.Contains(song))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Removes duplicate entries from each artist in the playlist.
        /// </summary>
        public void Dedup()
        {
            // Each artist drops its own duplicates first; the tree is then the authority on which
            // songs survive.
            foreach (var artist in artists.OrderBy(key => key.Key))
            {
                artist.Value.Dedup();
            }
            // The unsorted list keeps its order and drops the songs the albums let go.
            HashSet<SongData> kept = new HashSet<SongData>(artists.Values.SelectMany(artist => artist.GetSongsOrdered()), ReferenceEqualityComparer.Instance);
            songsUnsorted.RemoveAll(song => !kept.Contains(song));
            // The count is reset to the flat list's size after pruning rather than decremented.
            totalSongs = songsUnsorted.Count;
        }

        /// <summary>
        /// Refreshes the playlist itself within the corresponding tab.
        /// </summary>
        public void RefreshTabItem()
        {
            // Nothing happens until GetTab or GetSongTab has both built the tab and stored a
            // rebuild action.
            if (tabCache != null && refreshUI != null)
            {
                // Old content is detached before the builder assigns fresh content to the same
                // tab.
                tabCache.Content = null;
                refreshUI();
            }
        }

        /// <summary>
        /// Returns a tab holding a grid of the songs in this playlist.
        /// </summary>
        /// <returns></returns>
        public TabItem GetTab(string name)
        {
            // The tab is created once and reused, so the caller's reference stays valid across
            // refreshes.
            if (tabCache == null)
            {
                tabCache = new TabItem();
            }
            // Stores this call with its name, so a later refresh rebuilds the same grid view.
            refreshUI = () =>
            {
                GetTab(name);
            };

            tabCache.Header = name;
            DataGrid dg = new DataGrid();
            tabCache.Content = dg;
            dg.EnableColumnVirtualization = true;
            dg.EnableRowVirtualization = true;
            // Bound to a plain List, which sends no change notices, so new songs appear only
            // through the rebuild in RefreshTabItem.
            dg.ItemsSource = GetSongsOrdered();

            return tabCache;
        }

        /// <summary>
        /// Returns a structured UI for this playlist detailing the length of the playlist, number of songs, and containing each artist in it.
        /// </summary>
        /// <returns></returns>
        public TabItem GetArtistTab() {

            // Reuses the shared tab but stores no rebuild action, so RefreshTabItem keeps
            // replaying whichever of GetTab or GetSongTab ran last.
            if (tabCache == null)
            {
                tabCache = new TabItem();
            }

            Grid base_ = new Grid();

            ColumnDefinition c1 = new ColumnDefinition();
            // Artist views get five parts of the width and the jump buttons one.
            c1.Width = new GridLength(5, GridUnitType.Star);
            base_.ColumnDefinitions.Add(c1);

            ColumnDefinition c2 = new ColumnDefinition();
            c2.Width = new GridLength(1, GridUnitType.Star);
            base_.ColumnDefinitions.Add(c2);

            ScrollViewer sv = new ScrollViewer()
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                CanContentScroll = false
            };
            Grid.SetColumn(sv, 0);
            base_.Children.Add(sv);

            StackPanel s = new StackPanel();
            sv.Content = s;

            ScrollViewer sv_s = new ScrollViewer()
            {
                CanContentScroll = false
            };
            Grid.SetColumn(sv_s, 1);
            base_.Children.Add(sv_s);

            StackPanel s_s = new StackPanel();
            sv_s.Content = s_s;

            tabCache.Content = base_;
            tabCache.Header = "All Music - Artists";

            // The non-edit header shows "All Music" with the add-all button and no Close or Delete
            // buttons.
            UIElement playlistHeader = GetPlaylistHeader(false);
            Grid.SetRow(playlistHeader, 0);
            s.Children.Add(playlistHeader);

            foreach (var artist in artists.OrderBy(key => key.Key))
            {
                UIElement artistV = artist.Value.GetCollapsedView();
                s.Children.Add(artistV);

                Button refB = new Button();
                refB.Style = pm.main.FindResource("GreyBorderButton") as Style;
                refB.Content = artist.Key;
                // Each button captures the view built in its own iteration, so clicking scrolls to
                // that artist's collapsed view.
                refB.Click += (object sender, RoutedEventArgs e) =>
                {
                    ((FrameworkElement)artistV).BringIntoView();
                };
                s_s.Children.Add(refB);
            }


            return tabCache;
        }

        /// <summary>
        /// Returns an expanded UI detailing each song in this playlist.
        /// </summary>
        /// <param name="header"></param>
        /// <param name="sorted"></param>
        /// <returns></returns>
        public TabItem GetSongTab(string header, bool sorted)
        {
            if (tabCache == null)
            {
                tabCache = new TabItem();
            }
            // Stores this call with its arguments so that RefreshTabItem rebuilds the same song
            // list.
            refreshUI = () =>
            {
                GetSongTab(header, sorted);
            };
            ScrollViewer sv = new ScrollViewer()
            {
                CanContentScroll = false
            };
            StackPanel sp = new StackPanel();

            tabCache.Content = sv;
            tabCache.Header = header;
            sv.Content = sp;

            sp.Children.Add(GetPlaylistHeader(true));

            // The handler is attached before the listings are added. Add notices carry old index
            // -1, so filling the list moves nothing.
            ObservableCollection<UIElement> boundContents = new ObservableCollection<UIElement>();
            boundContents.CollectionChanged += OrderUpdated;

            List<SongData> songs = GetSongsOrdered();

            if (songs.Count > 0)
            {
                // The column header is taken from the first song, so an empty playlist shows no
                // column header.
                sp.Children.Add(songs[0].GetHeader(true));

                for (int i = 0; i < songs.Count; i++)
                {
                    boundContents.Add(songs[i].GetSongListing(true));
                }
            }

            ListBox lb = new ListBox();
            lb.ItemsSource = boundContents;

            // Makes the list both drag source and drop target, so rows can be reordered within it;
            // the changes reach OrderUpdated through the collection.
            GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(lb, true);
            GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(lb, true);

            sp.Children.Add(lb);

            return tabCache;
        }

        /// <summary>
        /// Returns a header showing the playlist name, number of artists and songs, and total length.
        /// </summary>
        public UIElement GetPlaylistHeader(bool edit)
        {
            // The total length starts at zero and sums every song's length in the current view
            // order.
            TimeSpan length = new TimeSpan();
            List<SongData> songs = GetSongsOrdered();
            // The cached count is refreshed here from the list actually shown.
            totalSongs = songs.Count;

            for (int i = 0; i < songs.Count; i++)
            {
                length = length.Add(songs[i].length);
            }

            Border title = new Border();
            title.BorderThickness = new Thickness(0, 0, 0, 2);
            title.Padding = new Thickness(0, 10, 0, 10);
            title.Margin = new Thickness(0, 0, 0, 10);
            title.BorderBrush = pm.main.FindResource("GreyBrush") as Brush;
            Grid titleB = new Grid();
            titleB.VerticalAlignment = VerticalAlignment.Top;
            titleB.HorizontalAlignment = HorizontalAlignment.Stretch;
            titleB.Margin = new Thickness(25, 0, 25, 0);
            title.Child = titleB;

            ColumnDefinition c1 = new ColumnDefinition();
            c1.Width = new GridLength(1, GridUnitType.Star);
            titleB.ColumnDefinitions.Add(c1);

            ColumnDefinition c2 = new ColumnDefinition();
            c2.Width = new GridLength(1, GridUnitType.Auto);
            titleB.ColumnDefinitions.Add(c2);


            StackPanel left = new StackPanel();
            left.Orientation = Orientation.Vertical;
            left.HorizontalAlignment = HorizontalAlignment.Stretch;
            left.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(left, 0);
            titleB.Children.Add(left);

            TextBlock playlistArtistText = new TextBlock();
            playlistArtistText.Text = "Playlist";
            playlistArtistText.Style = pm.main.FindResource("TextBlockH4Left") as Style;
            left.Children.Add(playlistArtistText);

            // Edit mode shows the playlist's own name with Close and Delete buttons; the other
            // mode shows "All Music" with an add-all button.
            if (edit)
            {
                TextBlock playlistNameText = new TextBlock();
                playlistNameText.Text = name;
                playlistNameText.Style = pm.main.FindResource("TextBlockH1Left") as Style;
                playlistNameText.Margin = new Thickness(0, 0, 0, 10);
                left.Children.Add(playlistNameText);

                TextBlock playlistValsText = new TextBlock();
                playlistValsText.Text = $"{artists.Count} artists, {songs.Count} songs, {util.GetDurationString(length)}";
                playlistValsText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
                left.Children.Add(playlistValsText);

                StackPanel right = new StackPanel();
                right.Orientation = Orientation.Vertical;
                right.HorizontalAlignment = HorizontalAlignment.Stretch;
                right.VerticalAlignment = VerticalAlignment.Bottom;
                Grid.SetColumn(right, 1);
                titleB.Children.Add(right);

                Button closeB = new Button();
                closeB.Content = "Close";
                closeB.Click += ClosePlaylist_Click;
                closeB.Padding = new Thickness(5, 5, 5, 5);
                closeB.Style = pm.main.FindResource("ButtonStyle") as Style;
                right.Children.Add(closeB);

                Button deleteB = new Button();
                deleteB.Content = "Delete Playlist";
                deleteB.Click += Delete_Click;
                deleteB.Padding = new Thickness(5, 5, 5, 5);
                deleteB.Style = pm.main.FindResource("ButtonStyle") as Style;
                right.Children.Add(deleteB);
            }
            else
            {
                StackPanel row = new StackPanel();
                row.Orientation = Orientation.Horizontal;
                row.HorizontalAlignment = HorizontalAlignment.Left;
                row.VerticalAlignment = VerticalAlignment.Top;
                left.Children.Add(row);

                TextBlock playlistNameText = new TextBlock();
                playlistNameText.Text = "All Music";
                playlistNameText.Style = pm.main.FindResource("TextBlockH1Left") as Style;
                playlistNameText.Margin = new Thickness(0, 0, 15, 0);
                row.Children.Add(playlistNameText);

                Button addAllB = new Button();
                addAllB.Style = pm.main.FindResource("PlusButtonStyle") as Style;
                addAllB.Click += AddAllSongsToSelectedPlaylist_Click;
                // Kept in a field so the click handler can restyle it and attach the context menu
                // to it.
                AddButton = addAllB;
                row.Children.Add(AddButton);

                TextBlock playlistValsText = new TextBlock();
                playlistValsText.Text = $"{artists.Count} artists, {songs.Count} songs, {util.GetDurationString(length)}";
                playlistValsText.Style = pm.main.FindResource("TextBlockH3Left") as Style;
                left.Children.Add(playlistValsText);
            }

            return title;
        }

        public void CloseTab()
        {
            if (tabCache != null)
            {
                // Runs the same steps as the Close button, which need tabCache, so the cache is
                // cleared only afterward.
                ClosePlaylist_Click(null, null);
                // Clearing both fields makes the next tab request build a new TabItem and stops
                // refreshes.
                tabCache = null;
                refreshUI = null;
            }
        }

        /// <summary>
        /// Adds every song on the current screen to a selected playlist.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddAllSongsToSelectedPlaylist_Click(object sender, RoutedEventArgs e)
        {
            // Above 1500 songs the user must confirm with OK; Cancel ends the handler before the
            // menu opens.
            if (totalSongs > 1500)
            {
                if (MessageBox.Show($"Warning: Creating a playlist with {totalSongs} songs may cause performace issues.", "UA Music Manager", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    return;
                }
            }

            if (AddPressed)
            {
                AddButton.Style = pm.main.FindResource("MinusButtonStyle") as Style;
                // The reset runs on the UI synchronization context, because the button's Style can
                // only be changed on that thread.
                Task.Delay(500).ContinueWith(t =>
                {
                    AddButton.Style = pm.main.FindResource("PlusButtonStyle") as Style;
                    AddPressed = false;
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
            else
            {
                AddButton.Style = pm.main.FindResource("PlusButtonStyle") as Style;
            }

            // The menu gets this playlist as its source of songs and opens at the button.
            pm.ActivateAddSongContextMenu(AddButton, this);
        }

        private void ClosePlaylist_Click(object sender, RoutedEventArgs e)
        {
            // Saved before it is unloaded by name, then its tab is removed.
            pm.Save(this);
            pm.Unload(name);
            pm.main.RemovePlaylistTab(tabCache);
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            // Deletes only on an explicit Yes; the tab stays open otherwise.
            if(MessageBox.Show($"Are you sure you want to delete {name}?", "UA Music Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                pm.Delete(this);
                pm.main.RemovePlaylistTab(tabCache);
            }
        }

        /// <summary>
        /// Builds the same reorderable song list as GetSongTab but returns it as a bare element,
        /// leaving tabCache and refreshUI untouched. With includeScroll the list sits in a
        /// ScrollViewer that scrolls by item.
        /// </summary>
        public UIElement GetSongView(bool includeScroll)
        {
            if (includeScroll)
            {
                ScrollViewer sv_rc = new ScrollViewer()
                {
                    CanContentScroll = true
                };
                StackPanel sp_rc = new StackPanel();
                sv_rc.Content = sp_rc;

                ObservableCollection<UIElement> boundContents_rc = new ObservableCollection<UIElement>();
                boundContents_rc.CollectionChanged += OrderUpdated;

                List<SongData> songs = GetSongsOrdered();

                if (songs.Count > 0)
                {
                    sp_rc.Children.Add(songs[0].GetHeader(true));

                    for (int i = 0; i < songs.Count; i++)
                    {
                        boundContents_rc.Add(songs[i].GetSongListing(true));
                    }
                }

                ListBox lb_rc = new ListBox();
                lb_rc.ItemsSource = boundContents_rc;

                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(lb_rc, true);
                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(lb_rc, true);

                sp_rc.Children.Add(lb_rc);

                return sv_rc;
            }
            else
            {
                StackPanel sp_rc = new StackPanel();

                ObservableCollection<UIElement> boundContents_rc = new ObservableCollection<UIElement>();
                boundContents_rc.CollectionChanged += OrderUpdated;

                List<SongData> songs = GetSongsOrdered();

                if (songs.Count > 0)
                {
                    sp_rc.Children.Add(songs[0].GetHeader(true));

                    for (int i = 0; i < songs.Count; i++)
                    {
                        boundContents_rc.Add(songs[i].GetSongListing(true));
                    }
                }

                ListBox lb_rc = new ListBox();
                lb_rc.ItemsSource = boundContents_rc;

                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDragSource(lb_rc, true);
                GongSolutions.Wpf.DragDrop.DragDrop.SetIsDropTarget(lb_rc, true);

                sp_rc.Children.Add(lb_rc);

                return sp_rc;
            }
        }

        /// <summary>
        /// Treats a removal followed by an insertion as a move. For example, removing row 3 stores
        /// 3, and a later insert at 0 moves songsUnsorted[3] to index 0. The pending index is one
        /// field shared by every list this playlist has built.
        /// </summary>
        private void OrderUpdated(object sender, NotifyCollectionChangedEventArgs e)
        {
            int traveledFrom = e.OldStartingIndex;
            int traveledTo = e.NewStartingIndex;

            // A move happens only when a removal index is pending and the current notice has a new
            // index. A plain add finds -1 pending and changes nothing.
            if (lastOldPos != -1 && traveledTo != -1)
            {
                // The entry is found by the removal's index, then removed and reinserted at the
                // insertion's index.
                SongData sd_temp = songsUnsorted[lastOldPos];
                songsUnsorted.Remove(sd_temp);
                songsUnsorted.Insert(traveledTo, sd_temp);
            }

            lastNewPos = traveledTo;
            // A removal leaves its old index pending, and an insertion resets it to -1, so each
            // move is applied once.
            lastOldPos = traveledFrom;
        }

        public UIElement GetArtistView()
        {

            // Stacks the artist views above the jump buttons in a 4:1 height ratio, like
            // GetArtistTab but with rows, no playlist header and unstyled buttons.
            Grid base_ = new Grid();

            RowDefinition r1 = new RowDefinition();
            r1.Height = new GridLength(4, GridUnitType.Star);
            base_.RowDefinitions.Add(r1);

            RowDefinition r2 = new RowDefinition();
            r2.Height = new GridLength(1, GridUnitType.Star);
            base_.RowDefinitions.Add(r2);

            ScrollViewer sv = new ScrollViewer()
            {
                CanContentScroll = false
            };
            Grid.SetRow(sv, 0);
            base_.Children.Add(sv);

            StackPanel s = new StackPanel();
            sv.Content = s;

            ScrollViewer sv_s = new ScrollViewer()
            {
                CanContentScroll = false
            };
            Grid.SetRow(sv_s, 1);
            base_.Children.Add(sv_s);

            StackPanel s_s = new StackPanel();
            sv_s.Content = s_s;

            // Artists are listed in key order, and each button scrolls to the view built in the
            // same iteration.
            foreach (var artist in artists.OrderBy(key => key.Key))
            {
                UIElement artistV = artist.Value.GetCollapsedView();
                s.Children.Add(artistV);

                Button refB = new Button();
                refB.Content = artist.Key;
                refB.Click += (object sender, RoutedEventArgs e) =>
                {
                    ((FrameworkElement)artistV).BringIntoView();
                };
                s_s.Children.Add(refB);
            }


            return base_;
        }
    }
}
