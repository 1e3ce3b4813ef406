/*
 * Holds the metadata of one audio file and turns it into WPF rows for a song list. A SongData is
 * filled either by parsing a tab-separated text record or by reading the file's tags with TagLib.
 * Results read from tags go into a static concurrent cache keyed by SongTrace, so repeated scans
 * of the same file reuse one instance. Header and listing rows share a five-column star layout so
 * their columns line up. Button clicks are routed through the parent playlist's manager to the
 * player or to the add-to-playlist menu.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TagLib;
using TorraNix.Music.Playlists;
using File = System.IO.File;
using Image = System.Drawing.Image;
using Tag = TagLib.Tag;
using Uri = System.Uri;

namespace TorraNix.Music;

public class SongData : IComparable<SongData>
{
    /// <summary>
    /// Shared across threads. A second Build(FileInfo, …) for the same file and root returns the
    /// instance stored here instead of re-reading tags.
    /// </summary>
    public static ConcurrentDictionary<SongTrace, SongData> songCache = new();

    /// <summary>
    /// Null when the song is not tied to a playlist. The click handlers then do nothing, and the UI
    /// builders fall back to the application's main window.
    /// </summary>
    public Playlist parentPlaylist;
    /// <summary>
    /// Relative to parentPath. Concatenating the two gives the full file path used by GetAlbumArt,
    /// ToM3ULine and GetUri.
    /// </summary>
    public string path;
    public string parentPath;
    public string extension;
    public int bitRateKbps;
    public long fileSizeBytes;
    public int AlbumOrder { get; set; }
    public string Name { get; set; }
    public string Artist { get; set; }
    public string Album { get; set; }
    public string Genre { get; set; }

    public int Year;
    public TimeSpan length;
    public bool isValid;
    public Button AddButton;
    /// <summary>
    /// When true at click time, the add button shows the minus style for 500 ms, then reverts and
    /// clears this flag.
    /// </summary>
    public bool AddPressed;
    private Uri UriCache;
    /// <summary>
    /// Star weight of the Title and Artist columns. With 6, the columns weigh 1+1+6+6+2 = 16, so
    /// Title and Artist each get 6/16 of the row width.
    /// </summary>
    public static int TitleWidth = 6;

    /// <summary>
    /// Reads fields 0 to 10 in order: parentPath, path, extension, bitrate, size, title, artist,
    /// genre, album, track and year. Any exception, such as a number that won't parse, is logged,
    /// and null is returned, as it is for short lines. Duration is not read, so length stays zero.
    /// </summary>
    public static SongData Build(string line)
    {
        try
        {
            var data = new SongData();
            var properties = line.Split('\t');
            if (properties.Length >= 10)
            {
                data.parentPath = properties[0];
                data.path = properties[1];
                data.extension = properties[2];
                data.bitRateKbps = int.Parse(properties[3]);
                data.fileSizeBytes = long.Parse(properties[4]);

                data.Name = properties[5];
                data.Artist = properties[6];
                data.Genre = properties[7];
                data.Album = properties[8];
                data.AlbumOrder = int.Parse(properties[9]);
                data.Year = int.Parse(properties[10]);
                return data;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }

        return null;
    }

    /// <summary>
    /// Opens the full path and decodes only the first embedded picture via util.GetImageStream.
    /// Returns null if the file cannot be opened, has no pictures or fails to decode.
    /// </summary>
    public ImageSource GetAlbumArt()
    {
        TagLib.File file = null;
        try
        {
            file = TagLib.File.Create(parentPath + path);
        }
        catch
        {
            return null;
        }

        if (file.Tag.Pictures.Length != 0)
            try
            {
                var memoryStream = new MemoryStream(file.Tag.Pictures[0].Data.Data);
                return util.GetImageStream(Image.FromStream(memoryStream));
            }
            catch
            {
                return null;
            }

        return null;
    }

    /// <summary>
    /// Checks the cache first. On a miss, it reads the tags, fills the fields and caches the
    /// result. Returns null when TagLib cannot open the file, and that failure is not cached.
    /// </summary>
    public static SongData Build(FileInfo file, string parentPath)
    {
        var trace = new SongTrace(file, parentPath);
        if (songCache.ContainsKey(trace))
        {
            Trace.WriteLine("Using Cached SongData for: " + file.Name);
            return songCache[trace];
        }

        TagLib.File tag = null;
        try
        {
            tag = TagLib.File.Create(file.FullName);
        }
        catch
        {
            return null;
        }

        var song = new SongData();
        // Strips the root prefix. For root "C:\Music\" and file "C:\Music\A\b.mp3", path becomes
        // "A\b.mp3". The full name must start with parentPath.
        song.path = file.FullName.Substring(parentPath.Length);
        song.parentPath = parentPath;
        song.extension = file.Extension;
        song.fileSizeBytes = file.Length;
        song.length = tag.Properties.Duration;
        // TagLib's Year and Track are unsigned, and the cast makes them int. Missing values read
        // as 0.
        song.Year = (int)tag.Tag.Year;
        song.Name = tag.Tag.Title;
        // Artist falls back from the album artist to the first performer, then to "unknown".
        song.Artist = tag.Tag.FirstAlbumArtist;
        if (song.Artist == null)
        {
            song.Artist = tag.Tag.FirstPerformer;
            if (song.Artist == null) song.Artist = "unknown";
        }

        song.Genre = tag.Tag.JoinedGenres;
        song.Album = tag.Tag.Album;
        song.AlbumOrder = (int)tag.Tag.Track;
        song.bitRateKbps = tag.Properties.AudioBitrate;
        // Defaults a null Name and Album to "unknown". Genre is not defaulted.
        song.Validate();
        // Repeats until the entry is stored, logging each attempt.
        while (!songCache.TryAdd(trace, song))
        {
            Trace.WriteLine("Attempting to Cache SongData for: " + file.Name);
        }

        return song;
    }

    private void Validate()
    {
        if (Name == null) Name = "unknown";
        if (Artist == null) Artist = "unknown";
        if (Album == null) Album = "unknown";
    }

    /// <summary>
    /// Duration is written as whole milliseconds, e.g. 3 min 25 s becomes 205000.
    /// </summary>
    public override string ToString()
    {
        return extension + "\t" + bitRateKbps + "\t" + fileSizeBytes + "\t" + Name + "\t" + Artist + "\t" +
               Genre + "\t" + Album + "\t" + AlbumOrder + "\t" + (long)length.TotalMilliseconds;
    }

    public string ToM3ULine()
    {
        return parentPath + path;
    }

    /// <summary>
    /// Matches on artist, album and title only, so two files of the same track count as the same
    /// song.
    /// </summary>
    public bool IsSameSong(SongData song)
    {
        return song.Artist == Artist && song.Album == Album && song.Name == Name;
    }

    public string ToNowPlayingString()
    {
        return Name + " By: " + Artist;
    }

    /// <summary>
    /// The five columns mirror GetSongListing so each label sits over its field. Column 0 stays
    /// empty above the buttons.
    /// </summary>
    public Grid GetHeader(bool showArtist)
    {
        MainWindow main;
        if (parentPlaylist == null)
        {
            main = (MainWindow)Application.Current.MainWindow;
        }
        else
        {
            main = parentPlaylist.pm.main;
        }

        var Parent = new Grid();


        var l0 = new ColumnDefinition();
        l0.Width = new GridLength(1, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(l0);

        var l1 = new ColumnDefinition();
        l1.Width = new GridLength(1, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(l1);

        var c1 = new ColumnDefinition();
        c1.Width = new GridLength(TitleWidth, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(c1);


        var c2 = new ColumnDefinition();
        c2.Width = new GridLength(TitleWidth, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(c2);


        var c3 = new ColumnDefinition();
        c3.Width = new GridLength(2, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(c3);

        var Num = new TextBlock();
        Num.Text = " # ";
        Num.Style = main.FindResource("CenteredTextBlockHeader") as Style;
        Grid.SetColumn(Num, 1);
        Parent.Children.Add(Num);

        var Title = new TextBlock();
        Title.Text = "Title";
        Title.Style = main.FindResource("TextBlockHeader") as Style;
        Grid.SetColumn(Title, 2);
        Parent.Children.Add(Title);

        var _Artist = new TextBlock();
        _Artist.Text = "Artist";
        _Artist.Style = main.FindResource("TextBlockHeader") as Style;
        Grid.SetColumn(_Artist, 3);
        Parent.Children.Add(_Artist);

        var Length = new TextBlock();
        Length.Text = "Length";
        Length.Style = main.FindResource("CenteredTextBlockHeader") as Style;
        Grid.SetColumn(Length, 4);
        Parent.Children.Add(Length);

        return Parent;
    }

    /// <summary>
    /// The row sits inside a Border that draws a 1-pixel grey bottom line as a separator. Column 0
    /// holds the play and add buttons.
    /// </summary>
    public UIElement GetSongListing(bool showArtist)
    {
        MainWindow main;
        if (parentPlaylist == null)
        {
            main = (MainWindow)Application.Current.MainWindow;
        }
        else
        {
            main = parentPlaylist.pm.main;
        }

        var seperator = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = main.FindResource("GreyBrush") as Brush
        };
        var Parent = new Grid();
        Parent.Margin = new Thickness(0, 5, 0, 5);
        seperator.Child = Parent;

        var l1 = new ColumnDefinition();
        l1.Width = new GridLength(1, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(l1);
        var l2 = new ColumnDefinition();
        l2.Width = new GridLength(1, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(l2);

        var c1 = new ColumnDefinition();
        c1.Width = new GridLength(TitleWidth, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(c1);

 
        var c2 = new ColumnDefinition();
        c2.Width = new GridLength(TitleWidth, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(c2);

        var c3 = new ColumnDefinition();
        c3.Width = new GridLength(2, GridUnitType.Star);

        Parent.ColumnDefinitions.Add(c3);

        var buttons = new StackPanel();
        buttons.Orientation = Orientation.Horizontal;
        buttons.HorizontalAlignment = HorizontalAlignment.Center;

        var playButton = new Button();
        playButton.Style = main.FindResource("NoteButtonStyle") as Style;
        playButton.Click += PlaySong_Click;
        AddButton = playButton;
        buttons.Children.Add(playButton);

        var addButton = new Button();
        addButton.Style = main.FindResource("PlusButtonStyle") as Style;
        addButton.Click += AddSongToSelectedPlaylist_Click;
        AddButton = addButton;
        buttons.Children.Add(addButton);

        Grid.SetColumn(buttons, 0);
        Parent.Children.Add(buttons);

        var Num = new TextBlock();
        Num.Text = AlbumOrder.ToString();
        Num.Style = main.FindResource("CenteredSongTextBlock") as Style;
        Grid.SetColumn(Num, 1);
        Parent.Children.Add(Num);

        var Title = new TextBlock();
        Title.Text = Name;
        Title.Style = main.FindResource("SongTextBlock") as Style;
        Grid.SetColumn(Title, 2);
        Parent.Children.Add(Title);

        var _Artist = new TextBlock();
        _Artist.Text = Artist;
        _Artist.Style = main.FindResource("SongTextBlock") as Style;
        Grid.SetColumn(_Artist, 3);
        Parent.Children.Add(_Artist);

        var Length = new TextBlock();
        // Shows minutes and seconds only: 3:25 gives "03:25", and 1:02:03 gives "02:03" because
        // hours are not shown.
        Length.Text = length.ToString("mm\\:ss");
        Length.Style = main.FindResource("CenteredSongTextBlock") as Style;
        Grid.SetColumn(Length, 4);
        Parent.Children.Add(Length);

        return seperator;
    }

    /// <summary>
    /// Plays this song in the context of its playlist, so the player knows which list it came from.
    /// </summary>
    private void PlaySong_Click(object sender, RoutedEventArgs e)
    {
        if (parentPlaylist == null) return;
        parentPlaylist.pm.main.musicPlayer.TryPlaySong(this, parentPlaylist);
    }

    /// <summary>
    /// Sets the button style according to AddPressed, then opens the add-song context menu anchored
    /// to AddButton.
    /// </summary>
    private void AddSongToSelectedPlaylist_Click(object sender, RoutedEventArgs e)
    {
        if (parentPlaylist == null) return;
        if (AddPressed)
        {
            AddButton.Style = parentPlaylist.pm.main.FindResource("MinusButtonStyle") as Style;
            // The continuation runs on the captured UI context because it changes a control's
            // style. It must therefore be started from the UI thread.
            Task.Delay(500).ContinueWith(t =>
            {
                AddButton.Style = parentPlaylist.pm.main.FindResource("PlusButtonStyle") as Style;
                AddPressed = false;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }
        else
        {
            AddButton.Style = parentPlaylist.pm.main.FindResource("PlusButtonStyle") as Style;
        }

        parentPlaylist.pm.ActivateAddSongContextMenu(AddButton, this);
    }

    /// <summary>
    /// Orders by artist, then album (both via util.StringCompare), then track number. Sorting a
    /// list this way groups albums together in track order.
    /// </summary>
    public int CompareTo(SongData other)
    {
        if (Artist != other.Artist)
            return util.StringCompare(Artist, other.Artist);

        if (Album != other.Album)
            return util.StringCompare(Album, other.Album);

        return AlbumOrder.CompareTo(other.AlbumOrder);
    }

    /// <summary>
    /// Builds the Uri on first use and keeps it; later changes to parentPath or path do not refresh
    /// it.
    /// </summary>
    public Uri GetUri()
    {
        if (UriCache == null) UriCache = new Uri(parentPath + path);
        return UriCache;
    }
}

/// <summary>
/// Orders by track number only, ignoring artist and album.
/// </summary>
public class AlbumOrderSongDataSorter : IComparer<SongData>
{
    public int Compare(SongData x, SongData y)
    {
        return x.AlbumOrder.CompareTo(y.AlbumOrder);
    }
}

/// <summary>
/// Equality matches IsSameSong: title, album and artist. Compare orders by track number, like
/// AlbumOrderSongDataSorter.
/// </summary>
public class SongDataEqualityComparer : IEqualityComparer<SongData>, IComparer<SongData>
{
    public int Compare(SongData x, SongData y)
    {
        return x.AlbumOrder.CompareTo(y.AlbumOrder);
    }

    public bool Equals(SongData x, SongData y)
    {
        return x.Name == y.Name && x.Album == y.Album && x.Artist == y.Artist;
    }

    /// <summary>
    /// Combines the field hashes with XOR, so equal songs hash alike. Name, Album and Artist must
    /// be non-null, which Validate ensures for songs read from tags.
    /// </summary>
    public int GetHashCode(SongData obj)
    {
        return obj.Name.GetHashCode() ^ obj.Album.GetHashCode() ^ obj.Artist.GetHashCode() ^ obj.Name.GetHashCode();
    }
}
