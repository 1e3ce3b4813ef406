/*
 * Groups one artist's songs into Album objects keyed by album title and renders them in a single
 * reusable StackPanel. That panel switches between a collapsed row of up to five album tiles and
 * an expanded list of every album's full panel. Both views clear and refill the same panel, so the
 * header's arrow button can swap views in place without the caller re-adding anything. Song
 * listing and deduplication walk the albums in key order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorraNix.Music.Playlists;

namespace TorraNix.Music
{
    public class Artist : ISongContainer
    {
        public string name;
        /// <summary>
        /// The key is the album title from SongData.Album, and each Album is created with this
        /// artist's name.
        /// </summary>
        public Dictionary<string, Album> Albums;
        
        private PlaylistManager pm;
        private StackPanel artistPanel;
        
        /// <summary>
        /// Tracks which view the click handler last built. The public view methods do not update
        /// it, so it assumes the collapsed view was shown first; an expanded first view needs two
        /// clicks to collapse.
        /// </summary>
        private bool isCollapsed = true;
        public Artist(PlaylistManager pm, string name)
        {
            this.pm = pm;
            this.name = name;
            Albums = new Dictionary<string, Album>();
        }
        public void AddSong(SongData toAdd)
        {
            if (!Albums.ContainsKey(toAdd.Album))
            {
                Albums.Add(toAdd.Album, new Album(pm, name, toAdd.Album));
            }
            Albums[toAdd.Album].AddSong(toAdd);
        }

        public UIElement GetCollapsedView()
        {
            // Reusing the one panel keeps the element the caller already holds valid across view
            // switches.
            if (artistPanel == null)
            {
                artistPanel = new StackPanel();
            }
            else
            {
                artistPanel.Children.Clear();
            }

            Border mainBorder = new Border();
            mainBorder.Margin = new Thickness(25, 0, 25, 0);
            mainBorder.BorderBrush = pm.main.FindResource("AccentColorBrush") as Brush;
            mainBorder.BorderThickness = new Thickness(1, 1, 1, 1);
            
            DockPanel albumsPanel = new DockPanel();
            albumsPanel.HorizontalAlignment = HorizontalAlignment.Left;
            albumsPanel.LastChildFill = false;
            mainBorder.Child = albumsPanel;
            foreach (var al in Albums.OrderBy(key => key.Key))
            {
                // The check runs before each add, so at most five tiles appear: the first five
                // album titles in key order.
                if (albumsPanel.Children.Count >= 5)
                {
                    break;
                }
                albumsPanel.Children.Add(al.Value.GetCollapsedView());
            }
            
            artistPanel.Children.Add(GetHeaderPanel(false));
            artistPanel.Children.Add(mainBorder);

            return artistPanel;
        }

        /// <summary>
        /// Return values are ignored because both methods rebuild artistPanel in place, and the
        /// caller already holds that panel.
        /// </summary>
        private void Expand_Click(object sender, RoutedEventArgs e)
        {
            if (isCollapsed)
            {
                GetExpandedPanel();
                isCollapsed = false;
            }
            else
            {
                GetCollapsedView();
                isCollapsed = true;
            }
        }

        public UIElement GetExpandedPanel()
        {
            if (artistPanel == null)
            {
                artistPanel = new StackPanel();
            }
            else
            {
                artistPanel.Children.Clear();
            }

            StackPanel albumsPanel = new StackPanel();
            albumsPanel.Margin = new Thickness(25, 0, 0, 0);
            
            foreach (var al in Albums.OrderBy(key => key.Key))
            {
                albumsPanel.Children.Add(al.Value.GetExpandedPanel());
            }
            
            artistPanel.Children.Add(GetHeaderPanel(true));
            artistPanel.Children.Add(albumsPanel);

            return artistPanel;
        }
        /// <summary>
        /// The arrow points down for the expanded view and sideways for the collapsed one.
        /// </summary>
        private UIElement GetHeaderPanel(bool expanded)
        {
            StackPanel headerPanel = new StackPanel()
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(15, 15, 15, 5)
            };
            
            Button expandButton = new Button();
            if (expanded)
            {
                expandButton.Style = pm.main.FindResource("ArrowDownButtonStyle") as Style;
            }
            else
            {
                expandButton.Style = pm.main.FindResource("ArrowSideButtonStyle") as Style;
            }
            expandButton.Margin = new Thickness(0, 0, 0, 0);
            expandButton.Click += Expand_Click;
            
            TextBlock artistLable = new TextBlock();
            artistLable.Text = "Artist: ";
            artistLable.Margin = new Thickness(5, 0, 5, 0);
            artistLable.Style = pm.main.FindResource("TextBlockH3") as Style;
            
            TextBlock artistNameText = new TextBlock();
            artistNameText.Text = name;
            artistNameText.Style = pm.main.FindResource("TextBlockH1") as Style;
            
            headerPanel.Children.Add(expandButton);
            headerPanel.Children.Add(artistLable);
            headerPanel.Children.Add(artistNameText);
            
            return headerPanel;
        }
        /// <summary>
        /// Concatenates albums in key order, each in its own song order, so the result is grouped
        /// by album.
        /// </summary>
        public List<SongData> GetSongsOrdered()
        {
            List<SongData> toReturn = new List<SongData>();
            foreach (var key in Albums.OrderBy(key => key.Key))
            {
                toReturn.AddRange(key.Value.GetSongsOrdered());
            }
            return toReturn;
        }
        
        public void Dedup()
        {
            foreach (var key in Albums.OrderBy(key => key.Key))
            {
                key.Value.Dedup();
            }
        }
    }
}
