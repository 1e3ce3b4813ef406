/*
 * Groups the songs of one album and builds the WPF elements that show it: a compact tile, or a
 * bordered panel with a track listing. Songs are re-sorted with AlbumOrderSongDataSorter on every
 * add. Cover art and year are taken lazily from the first song that has them, and the year is
 * cached in the year field. The expanded panel's plus button opens pm's add-song context menu with
 * this album as the source. Dedup drops repeated tracks before display.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorraNix.Music.Playlists;
using File = TagLib.File;
using Image = System.Windows.Controls.Image;

namespace TorraNix.Music
{
    public class Album : ISongContainer
    {
        private static readonly AlbumOrderSongDataSorter sorter = new AlbumOrderSongDataSorter();
        
        public string artistName;
        public string title;
        /// <summary>
        /// Zero means unknown; GetYear stores the first song year it finds here.
        /// </summary>
        public int year;
        public List<SongData> songs;
        /// <summary>
        /// Set by GetExpandedPanel. The click handler styles this button and anchors the context
        /// menu on it, rather than using sender.
        /// </summary>
        public Button AddButton;
        /// <summary>
        /// When true, a click shows the minus style for 500 ms and then resets this flag; nothing
        /// in this class sets it to true.
        /// </summary>
        public bool AddPressed = false;

        private PlaylistManager pm;
        public Album(PlaylistManager pm, string artistName, string title)
        {
            this.pm = pm;
            this.artistName = artistName;
            this.title = title;
            
            songs = new List<SongData>();
        }

        /// <summary>
        /// Sorting the whole list on each insert keeps it in album order after every add, at the
        /// cost of one sort per song.
        /// </summary>
        public void AddSong(SongData toAdd)
        {
            songs.Add(toAdd);
            songs.Sort(sorter);
        }

        /// <summary>
        /// Uses the first song in list order whose art is non-null, e.g. song 2 if songs 0 and 1
        /// have none. With no art at all, the bundled Resources/album.png placeholder gets the same
        /// margin and 150 by 150 limit.
        /// </summary>
        private UIElement GetAlbumImage()
        {
            Image image = null;
            if (songs.Count > 0)
            {
                for (int i = 0; i < songs.Count; i++)
                {
                    ImageSource source = songs[i].GetAlbumArt();
                    if (source != null)
                    {
                        image = new Image();
                        image.Margin = new Thickness(10, 0, 10, 10);
                        image.MaxWidth = 150;
                        image.MaxHeight = 150;
                        image.Source = source;
                        return image;
                    }
                }
            }

            if (image == null)
            {
                image = new Image();
                image.Margin = new Thickness(10, 0, 10, 10);
                image.MaxWidth = 150;
                image.MaxHeight = 150;
                image.Source = new System.Windows.Media.Imaging.BitmapImage(
                    new Uri("Resources/album.png", UriKind.Relative));
                return image;
            }

            return null;
        }

        /// <summary>
        /// A song Year of -1 means none. The first real year is cached, so later calls skip the
        /// scan; if no song has one, 0 comes back and the scan repeats on the next call.
        /// </summary>
        private int GetYear()
        {
            if (year != 0)
            {
                return year;
            }
            
            if (songs.Count > 0)
            {
                for (int i = 0; i < songs.Count; i++)
                {
                    int yearToSet = songs[i].Year;
                    if (yearToSet != -1)
                    {
                        year = yearToSet;
                        return year;
                    }
                }
            }
            
            return year;
        }
        public UIElement GetCollapsedView()
        {
            StackPanel collapsedViewPanel = new StackPanel();
            collapsedViewPanel.Orientation = Orientation.Vertical;
            collapsedViewPanel.Margin = new Thickness(15, 15, 15, 5);
             
            collapsedViewPanel.Children.Add(GetAlbumImage());
            TextBlock titleBlock = new TextBlock();
            titleBlock.Style = pm.main.FindResource("TextBlockH3") as Style;
            // A 30-character title becomes its first 25 characters plus "..."; titles of up to 25
            // characters are shown whole.
            int lim = 25;
            if (title.Length > lim)
            {
                titleBlock.Text = title.Substring(0, lim) + "...";
            }
            else
            {
                titleBlock.Text = title;
            }
            collapsedViewPanel.Children.Add(titleBlock);
            if (GetYear() != 0)
            {
                TextBlock yearBlock = new TextBlock();
                yearBlock.Style = pm.main.FindResource("TextBlockH3") as Style;
                yearBlock.Text = GetYear() + "";
                collapsedViewPanel.Children.Add(yearBlock);
            }
            
            return collapsedViewPanel;
        }

        public UIElement GetExpandedPanel()
        {
            Border main = new Border();
            main.BorderThickness = new Thickness(2, 2, 2, 2);
            main.Padding = new Thickness(0, 0, 0, 10);
            main.Margin = new Thickness(15, 15, 15, 15);
            main.BorderBrush = pm.main.FindResource("AccentColorBrush") as Brush;
            
            StackPanel mainPanel = new StackPanel();
            main.Child = mainPanel;
            
            StackPanel topPanel = new StackPanel();
            topPanel.Orientation = Orientation.Horizontal;
            topPanel.Margin = new Thickness(15, 15, 15, 5);
            
            topPanel.Children.Add(GetAlbumImage());

            StackPanel titlePanel = new StackPanel();
            titlePanel.Orientation = Orientation.Vertical;

            TextBlock titleText = new TextBlock();
            titleText.Style = pm.main.FindResource("TextBlockH2Left") as Style;
            titleText.Text = title;
            
            TextBlock titleBlock = new TextBlock();
            titleBlock.Style = pm.main.FindResource("TextBlockH3Left") as Style;
            titleBlock.Text = "By: " + artistName;

            // Each call makes a new button and overwrites AddButton, so only the latest panel's
            // button is restyled by the handler.
            Button addButton = new Button();
            addButton.Style = pm.main.FindResource("PlusButtonStyle") as Style;
            addButton.Click += AddSongToSelectedPlaylist_Click;
            AddButton = addButton;
            
            titlePanel.Children.Add(titleText);
            titlePanel.Children.Add(titleBlock);
            if (GetYear() != 0)
            {
                TextBlock yearBlock = new TextBlock();
                yearBlock.Style = pm.main.FindResource("TextBlockH3Left") as Style;
                yearBlock.Text = GetYear() + "";
                titlePanel.Children.Add(yearBlock);
            }
            titlePanel.Children.Add(addButton);
            topPanel.Children.Add(titlePanel);
            
            mainPanel.Children.Add(topPanel);

            StackPanel SongListing = new StackPanel();
            if (songs.Count > 0)
            {
                // One header taken from the first song precedes the rows; an empty album shows
                // neither.
                SongListing.Children.Add(songs[0].GetHeader(false));
                for (int i = 0; i < songs.Count; i++)
                {
                    SongListing.Children.Add(songs[i].GetSongListing(false));
                }
            }
            mainPanel.Children.Add(SongListing);
            
            return main;
        }  

        /// <summary>
        /// The delayed reset runs on the captured UI synchronization context, so it may touch the
        /// button. Either branch then opens the menu against AddButton.
        /// </summary>
        private void AddSongToSelectedPlaylist_Click(object sender, RoutedEventArgs e)
        {
            if (AddPressed)
            {
                AddButton.Style = pm.main.FindResource("MinusButtonStyle") as Style;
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
            
            pm.ActivateAddSongContextMenu(AddButton, this);
        }
        
        /// <summary>
        /// Keeps one song per group that IsSameSong treats as equal, preferring the higher
        /// bitRateKbps; on a tie the earlier one stays. For A at 128 kbps, then B, then A at 320
        /// kbps, the result holds B and the 320 kbps A. The final Sort uses SongData's own
        /// ordering, not the album sorter.
        /// </summary>
        public void Dedup()
        {
            List<SongData> toAdd = new List<SongData>();
            
            for (int i = 0; i < songs.Count; i++)
            {
                bool continueOuter = false;
                for (int j = 0; j < toAdd.Count; j++)
                {
                    if (toAdd[j].IsSameSong(songs[i]))
                    {
                        if (toAdd[j].bitRateKbps < songs[i].bitRateKbps)
                        {
                            toAdd.RemoveAt(j);
                            toAdd.Add(songs[i]);
                        }

                        continueOuter = true;
                        break;
                    }
                }
                if (continueOuter)
                {
                    continue;
                }

                toAdd.Add(songs[i]);
            }
            toAdd.Sort();
            songs = toAdd;
        }

        /// <summary>
        /// Returns the live list, not a copy, so a caller's changes affect this album.
        /// </summary>
        public List<SongData> GetSongsOrdered()
        {
            return this.songs;
        }
    }
}
