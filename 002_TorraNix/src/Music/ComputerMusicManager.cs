/*
 * Keeps the combined library found in the user's Music folder and can copy songs from a connected
 * device into a Device Music subfolder there. RefreshData gets a playlist from the saved AllMusic
 * playlist or from a fresh MusicSearcher scan. OnPlaylistReturned then deduplicates it, merges
 * artists whose names differ only by letter case, stores it in musicFolderMusic, notifies
 * listeners, and saves it back as AllMusic. EnsureSongsAreOnComputer compares against
 * musicFolderMusic, so a refresh must finish first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using TorraNix.Devices;
using TorraNix.Music.Playlists;

namespace TorraNix.Music;

public class ComputerMusicManager
{
    private MainWindow main;
    /// <summary>
    /// Null until the first OnPlaylistReturned, and replaced wholesale on each refresh.
    /// </summary>
    public Playlist musicFolderMusic;
    
    /// <summary>
    /// Because this is a set, registering the same delegate twice keeps one entry, which is called
    /// once per refresh.
    /// </summary>
    private HashSet<Action> onMusicRefresh;
    
    public ComputerMusicManager(MainWindow main)
    {
        this.main = main;
        onMusicRefresh = new HashSet<Action>();
    }

    /// <summary>
    /// A device song is queued only if no library song matches it under SongDataEqualityComparer
    /// and no file already exists at its target path, which keeps the device's relative path under
    /// Device Music. Declining the prompt leaves isBackedUp unchanged. Copies run off the UI
    /// thread, while progress updates and the final flag go back through main.Dispatcher.
    /// </summary>
    public void EnsureSongsAreOnComputer(UADevice container)
    {
        string musicFolderPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) + "/Device Music/";
        
        List<SongData> songs = container.deviceMusic.GetSongsOrdered();
        HashSet<SongData> set = new HashSet<SongData> (musicFolderMusic.GetSongsOrdered(), new SongDataEqualityComparer());
        List<(string from, string to)> songsNeedingBackup = new List<(string from, string to)>();
        for (int i = 0; i < songs.Count; i++)
        {
            if (!set.Contains(songs[i]))
            {
                string fromPath = songs[i].parentPath + songs[i].path;
                string toPath = musicFolderPath + songs[i].path;
                if (!File.Exists(toPath))
                {
                    songsNeedingBackup.Add((fromPath, toPath));
                }
            }
        }

        if (songsNeedingBackup.Count > 0)
        {
            if (MessageBox.Show("There are " + songsNeedingBackup.Count + " songs on your " + container.name + " that are not saved to this computer.\n" + "Would you like to save them to your computer?", "UA Music Manager", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                UploadProgressBar uploadProgressBar = new UploadProgressBar(songsNeedingBackup.Count, 0, "Backing up " + songsNeedingBackup.Count + " songs to your computer.","");
                uploadProgressBar.Show();
                main.managedDispatcher.InvokeOutsideUIThread(() =>
                {
                    Directory.CreateDirectory(musicFolderPath);
                    bool copyFailed = false;
                    for (int i = 0; i < songsNeedingBackup.Count; i++)
                    {
                        // A failed copy is traced and skipped without advancing the progress bar.
                        // The device then counts as backed up only if every copy succeeded.
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(songsNeedingBackup[i].to));
                            File.Copy(songsNeedingBackup[i].from, songsNeedingBackup[i].to);
                            main.Dispatcher.Invoke(uploadProgressBar.UpdateCurrentProgress);
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(e.StackTrace);
                            copyFailed = true;
                        }
                    }

                    main.Dispatcher.Invoke(() =>
                    {
                        container.isBackedUp = !copyFailed;
                        container.UpdateDeviceInfoText();
                    });
                });
            }
        }
        else
        {
            container.isBackedUp = true;
            container.UpdateDeviceInfoText();
        }
    }
    
    /// <summary>
    /// Groups artist keys by lowercase name. A group with several spellings becomes one new Artist
    /// named after the spelling with the most songs, e.g. Foo with 10 songs and FOO with 2 become
    /// one Foo artist with 12 songs. On a tie, the spelling met first wins. A name with a single
    /// spelling keeps its existing Artist object.
    /// </summary>
    private Playlist FuzzyClean(Playlist playlist)
    {
        Dictionary<string, List<(string key, int val)>> spellings =
            new Dictionary<string, List<(string key, int val)>>();
        
        foreach (var key in playlist.artists)
        {
            if (spellings.ContainsKey(key.Key.ToLower()))
            {
                spellings[key.Key.ToLower()].Add((key.Key, key.Value.GetSongsOrdered().Count));
            }
            else
            {
                List<(string key, int val)> l = new List<(string key, int val)>();
                l.Add((key.Key, key.Value.GetSongsOrdered().Count));
                spellings.Add(key.Key.ToLower(), l);
            }
        }

        Playlist pl = new Playlist(playlist.pm);
        pl.name = playlist.name;
        pl.isSorted = playlist.isSorted;
        pl.metadata = playlist.metadata;
        
        foreach (var key in spellings)
        {
            var value = key.Value;
            if (value.Count > 1)
            {
                var val = value.OrderByDescending(k => k.val).First();

                Artist a = new Artist(playlist.pm, val.key);
                foreach (var l in value)
                {
                    string artistname = l.key;
                    foreach (var song in playlist.artists[artistname].GetSongsOrdered())
                    {
                        // This rewrites the song objects shared with the input playlist, not
                        // copies of them.
                        song.Artist = val.key;
                        a.AddSong(song);
                    }
                }
                pl.artists.Add(a.name, a);
            }
            else
            {
                pl.artists.Add(value.First().key, playlist.artists[value.First().key]);
            }
        }
        // Save writes songsUnsorted, so the merged songs go there too.
        pl.songsUnsorted.AddRange(pl.GetSongsOrdered());
        
        return pl;
    }
    /// <summary>
    /// With caching on, a saved AllMusic playlist holding at least one song skips the disk scan.
    /// Otherwise Search runs synchronously on the calling thread.
    /// </summary>
    public void RefreshData(bool cachePlaylist)
    {
        if (cachePlaylist)
        {
            var cachedPlaylist = main.playlistManager.LoadName("AllMusic");
            if (cachedPlaylist == null || cachedPlaylist.totalSongs == 0)
            {
                MusicSearcher searcher = new MusicSearcher(main);
                searcher.Search(OnPlaylistReturned, true);
            }
            else
            {
                OnPlaylistReturned(cachedPlaylist);
            }
        }
        else
        {
            MusicSearcher searcher = new MusicSearcher(main);
            searcher.Search(OnPlaylistReturned,true);
        }
    }

    /// <summary>
    /// Listeners run before Save, so they see the new library even if saving fails. The AllMusic
    /// name lets the next cached refresh find it.
    /// </summary>
    private void OnPlaylistReturned(Playlist music)
    {

        music.Dedup();
        music.isSorted = true;
        musicFolderMusic = FuzzyClean(music);
            
        musicFolderMusic.name = "AllMusic";
        CallOnMusicRefreshListeners();
        main.playlistManager.Save(musicFolderMusic);
    }
    
    private void CallOnMusicRefreshListeners()
    {
        foreach (var v in onMusicRefresh)
        {
            v.Invoke();
        }
    }

    public void RegisterOnMusicRefresh(Action toRegister)
    {
        onMusicRefresh.Add(toRegister);
    }
    public void DeRegisterOnMusicRefresh(Action toDeregister)
    {
        if (onMusicRefresh.Contains(toDeregister))
        {
            onMusicRefresh.Remove(toDeregister);
        }
    }
}
