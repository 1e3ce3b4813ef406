using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using TorraNix.Devices;
using TorraNix.Music;
using TorraNix.Music.Playlists;
using Xunit;

namespace Tests
{
    public class MusicTests
    {
        /// <summary>
        /// A tenth of a second of silence: 8 kHz, mono, 16 bit, so 128 kbps.
        /// </summary>
        private static void WriteWav(string path)
        {
            // 800 samples at 8000 Hz is 0.1 s of audio.
            const int samples = 800;
            using BinaryWriter writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF"u8);
            // RIFF size counts everything after this field: 4 ("WAVE") + 8 + 16 (fmt chunk) + 8
            // (data header) = 36, plus 1600 data bytes, so 1636.
            writer.Write(36 + samples * 2);
            writer.Write("WAVEfmt "u8);
            // A PCM fmt chunk body is 16 bytes.
            writer.Write(16);
            // Format tag 1 (PCM), then one channel.
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(8000);
            // Byte rate 8000 × 2 bytes = 16000 B/s, which is 128000 bit/s, the 128 kbps the tag
            // test expects.
            writer.Write(16000);
            // Block align is 2 bytes per mono 16-bit frame.
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8);
            writer.Write(samples * 2);
            // All-zero samples are silence.
            writer.Write(new byte[samples * 2]);
        }

        /// <summary>
        /// Artist and extension are fixed so that only name, album, track and bit rate vary between
        /// songs.
        /// </summary>
        private static SongData Song(string name, string album, int track, int kbps)
        {
            return new SongData { Name = name, Artist = "Band", Album = album, AlbumOrder = track, bitRateKbps = kbps, extension = ".mp3" };
        }

        [Fact]
        public void SongDataIsBuiltFromTheFileTags()
        {
            string folder = Directory.CreateTempSubdirectory("music").FullName;
            try
            {
                Directory.CreateDirectory(Path.Combine(folder, "Album"));
                string tagged = Path.Combine(folder, "Album", "song.wav");
                WriteWav(tagged);
                // Disposing closes the file before Build reads it and before the folder is
                // deleted.
                using (TagLib.File file = TagLib.File.Create(tagged))
                {
                    file.Tag.Title = "First Song";
                    file.Tag.Performers = new[] { "The Performer" };
                    file.Tag.Album = "First Album";
                    file.Tag.Track = 3;
                    file.Tag.Year = 1999;
                    file.Save();
                }
                string untagged = Path.Combine(folder, "plain.wav");
                WriteWav(untagged);

                // The folder is the root, so parentPath plus path rebuilds the full file path.
                SongData song = SongData.Build(new FileInfo(tagged), folder);
                Assert.Equal("First Song", song.Name);
                Assert.Equal("The Performer", song.Artist);
                Assert.Equal("First Album", song.Album);
                Assert.Equal(3, song.AlbumOrder);
                Assert.Equal(1999, song.Year);
                Assert.Equal(".wav", song.extension);
                Assert.Equal(128, song.bitRateKbps);
                Assert.Equal(new FileInfo(tagged).Length, song.fileSizeBytes);
                Assert.Equal(tagged, song.parentPath + song.path);

                SongData plain = SongData.Build(new FileInfo(untagged), folder);
                // Missing tags fall back to "unknown".
                Assert.Equal(("unknown", "unknown", "unknown"), (plain.Name, plain.Artist, plain.Album));

                File.WriteAllText(Path.Combine(folder, "broken.wav"), "not audio");
                // A file that is not audio yields null rather than an exception.
                Assert.Null(SongData.Build(new FileInfo(Path.Combine(folder, "broken.wav")), folder));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AlbumDedupKeepsTheHigherBitRateInTrackOrder()
        {
            Album album = new Album(null, "Band", "Album");
            // Three copies of "A" at 128, 320 and 256 kbps: only the 320 one survives, and B
            // (track 1) is listed before A (track 2) whatever the insertion order.
            album.AddSong(Song("A", "Album", 2, 128));
            album.AddSong(Song("B", "Album", 1, 192));
            album.AddSong(Song("A", "Album", 2, 320));
            album.AddSong(Song("A", "Album", 2, 256));

            album.Dedup();

            Assert.Equal(new[] { ("B", 192), ("A", 320) }, album.songs.Select(s => (s.Name, s.bitRateKbps)));
        }

        [Fact]
        public void PlaylistOfArtistsListsItsSongsAndDedupsThemUnsorted()
        {
            Artist band = new Artist(null, "Band");
            band.AddSong(Song("A", "Album", 1, 128));
            band.AddSong(Song("B", "Album", 2, 192));
            band.AddSong(Song("A", "Album", 1, 320));
            Playlist playlist = new Playlist(null, new Dictionary<string, Artist> { ["Band"] = band }, 3);
            // Before Dedup both copies of "A" are listed.
            Assert.Equal(3, playlist.GetSongsOrdered().Count);

            playlist.Dedup();

            // The order after Dedup is not asserted, so results are sorted by name before
            // comparing.
            Assert.Equal(new[] { ("A", 320), ("B", 192) }, playlist.GetSongsOrdered().Select(s => (s.Name, s.bitRateKbps)).OrderBy(s => s.Name));
            Assert.Equal(2, playlist.totalSongs);
        }

        [Fact]
        public void SongsOrderByArtistAlbumAndTrack()
        {
            SongData[] songs =
            {
                new SongData { Artist = "beta", Album = "X", AlbumOrder = 1 },
                new SongData { Artist = "Alpha", Album = "Z", AlbumOrder = 1 },
                new SongData { Artist = "Alpha", Album = "Y", AlbumOrder = 2 },
                new SongData { Artist = "Alpha", Album = "Y", AlbumOrder = 1 },
            };
            // The lowercase "beta" sorts after "Alpha", and within an artist the album sorts
            // before the track.
            Array.Sort(songs);
            Assert.Equal(new[] { "Alpha Y 1", "Alpha Y 2", "Alpha Z 1", "beta X 1" }, songs.Select(s => s.Artist + " " + s.Album + " " + s.AlbumOrder));
        }

        [Fact]
        public void PlaylistFiguresAreReadFromTheSavedFile()
        {
            // A unique name keeps parallel runs and leftover files from colliding.
            Playlist playlist = new Playlist(null) { name = "Figures" + Guid.NewGuid().ToString("N") };
            playlist.songsUnsorted.Add(new SongData { parentPath = "/music", path = "/a.mp3", extension = ".mp3", bitRateKbps = 320, fileSizeBytes = 3_000_000, Name = "A", Artist = "One", Genre = "Rock", Album = "X", AlbumOrder = 1, length = TimeSpan.FromMinutes(3) });
            playlist.songsUnsorted.Add(new SongData { parentPath = "/music", path = "/b.mp3", extension = ".mp3", bitRateKbps = 192, fileSizeBytes = 2_242_880, Name = "B", Artist = "Two", Genre = "Rock", Album = "Y", AlbumOrder = 2, length = TimeSpan.FromSeconds(90) });
            playlist.songsUnsorted.Add(new SongData { parentPath = "/music", path = "/c.mp3", extension = ".mp3", bitRateKbps = 128, fileSizeBytes = 1_000_000, Name = "C", Artist = "One", Genre = "Jazz", Album = "X", AlbumOrder = 2, length = TimeSpan.FromSeconds(30) });
            // The constructor never runs; Save is called on an instance whose fields all hold
            // their defaults.
            PlaylistManager manager = (PlaylistManager)RuntimeHelpers.GetUninitializedObject(typeof(PlaylistManager));
            string path = PlaylistManager.pathPrefix + playlist.name + PlaylistManager.extension;
            // The prefix folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            manager.Save(playlist);
            try
            {
                PlaylistMetadata metadata = new PlaylistMetadata(null, path);

                Assert.Equal(playlist.name, metadata.name);
                Assert.Equal(3, metadata.songCount);
                // 3_000_000 + 2_242_880 + 1_000_000 = 6_242_880.
                Assert.Equal(6_242_880, metadata.sizeBytes);
                // 3 min + 90 s + 30 s = 5 min = 300000 ms.
                Assert.Equal((long)TimeSpan.FromMinutes(5).TotalMilliseconds, metadata.time);
                // Artists and genres are distinct in first-seen order: One, Two, One gives One,
                // Two.
                Assert.Equal(new[] { "One", "Two" }, metadata.artists);
                Assert.Equal(new[] { "Rock", "Jazz" }, metadata.genres);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PlayerFormatDecidesWhatIsConverted()
        {
            // Single throws if the device list has no "SYRYN" entry or has more than one.
            UADevice player = UADevice.GetUADevices(null).Single(d => d.name == "SYRYN");
            AudioFormat mp3 = player.supportedFormats[0];
            Assert.Equal(".mp3", mp3.extension);

            // The accepted bit rate is 32 to 320 kbps inclusive.
            Assert.True(mp3.IsValidFormat(new SongData { extension = ".mp3", bitRateKbps = 320 }));
            Assert.True(mp3.IsValidFormat(new SongData { extension = ".mp3", bitRateKbps = 32 }));
            Assert.False(mp3.IsValidFormat(new SongData { extension = ".mp3", bitRateKbps = 321 }));
            Assert.False(mp3.IsValidFormat(new SongData { extension = ".mp3", bitRateKbps = 31 }));
            // The extension match is case-sensitive.
            Assert.False(mp3.IsValidFormat(new SongData { extension = ".MP3", bitRateKbps = 128 }));
            Assert.DoesNotContain(player.supportedFormats, f => f.extension == ".flac");
        }
    }
}
