using System.Windows;
using TorraNix.Music;
using TorraNix.Music.Playlists;

namespace TorraNix
{
    /// <summary>
    /// Asks for a name and creates a playlist holding the song or the songs it was opened for.
    /// </summary>
    public partial class NewPlaylistDialog : Window
    {
        private PlaylistManager pm;
        private SongData song;
        private ISongContainer container;

        public NewPlaylistDialog(PlaylistManager pm, SongData song)
        {
            InitializeComponent();
            this.pm = pm;
            this.song = song;
        }

        public NewPlaylistDialog(PlaylistManager pm, ISongContainer container)
        {
            InitializeComponent();
            this.pm = pm;
            this.container = container;
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            string name = PlaylistName.Text.Trim();
            // Trimming also rejects a name made only of spaces.
            if (name == "")
            {
                MessageBox.Show("Please enter a name for the playlist.", "New Playlist");
                return;
            }

            Playlist playlist = new Playlist(pm);
            playlist.name = name;
            // Only the first constructor sets song. Otherwise the container's songs are added.
            if (song != null)
            {
                playlist.AddSong(song);
            }
            else
            {
                playlist.AddSongs(container);
            }

            // On a name clash the dialog stays open so another name can be entered, and this
            // playlist is dropped.
            if (pm.TryAddPlaylist(playlist))
            {
                Close();
            }
            else
            {
                MessageBox.Show("\"" + name + "\" is already an open playlist or the name of a player.\nPlease choose another name.", "New Playlist");
            }
        }
    }
}
