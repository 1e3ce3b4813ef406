/*
 * Scans a folder tree for audio files, by default the user's Music folder, turns them into
 * SongData through SongDataBuilder, and hands the resulting Playlist to a callback on the WPF
 * dispatcher. Search does the whole job on the calling thread; SearchAsync runs it on a new
 * thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using TorraNix.Music.Playlists;

namespace TorraNix.Music;

public class MusicSearcher
{
    /// <summary>
    /// The lookup uses the default case-sensitive string comparer, so a file ending in .MP3 is
    /// skipped.
    /// </summary>
    private readonly HashSet<string> supportedFormatExtensions = new HashSet<string>() { ".mp3", ".wav", ".aac", ".wma", ".flac", ".ogg", ".m4a"};
    private readonly string searchPath;
    private Thread searchThread;
    private MainWindow main;

    public MusicSearcher(MainWindow main, string searchPath)
    {
        this.main = main;
        this.searchPath = searchPath;
    }

    public MusicSearcher(MainWindow main)
    {
        this.main = main;
        this.searchPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    }

    public void SearchAsync(Action<Playlist> onFinish, bool doParallel)
    {
        searchThread = new Thread(() =>
        {
            Search(onFinish, doParallel);
        });
        searchThread.Start();
    }
    
    public void Search(Action<Playlist> onFinish, bool doParallel)
    {
        Stopwatch sw = new Stopwatch();
        sw.Start();
        Playlist toReturn = new Playlist(main.playlistManager);
        DirectoryInfo d = new DirectoryInfo(searchPath);

        // A concurrent bag because ProcessParallel invokes the callback from several threads at
        // once. Its enumeration order is unspecified, so songs reach the playlist in no particular
        // order.
        ConcurrentBag<SongData> songs = new ConcurrentBag<SongData>();

        SongDataBuilder sdb = new SongDataBuilder();
        sdb.SetOnSongFinished((SongData song) =>
        {
            if (song != null)
            {
                songs.Add(song);
            }
        });
        try
        {
            // A folder that cannot be read is skipped. Any other exception here stops enumeration;
            // files already queued are still processed.
            foreach (var file in d.EnumerateFiles("*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 }))
            {
                // AttributesToSkip = 0 makes hidden and system files enumerable, so names starting
                // with a dot are dropped here instead.
                if (file.Name.First() == '.' || !supportedFormatExtensions.Contains(file.Extension))
                {
                    continue;
                }

                sdb.EnqueueSongTrace(new SongTrace(file, searchPath));
            }
        }
        catch (Exception e)
        {
            Trace.WriteLine(e.StackTrace);
        }

        if (doParallel)
        {
            sdb.ProcessParallel();
        }
        else
        {
            sdb.Process();
        }
        
        foreach (var song in songs)
        {
            toReturn.AddSong(song);
        }

        sw.Stop();
        Trace.WriteLine("Total Songs Loaded " + toReturn.totalSongs + " in: " + (sw.ElapsedMilliseconds / 1000.0));
        if (onFinish != null && Application.Current != null && Application.Current.Dispatcher != null && toReturn != null)
        {
            // Invoke blocks the search thread until onFinish has returned on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                onFinish(toReturn);
            });
        }
        else
        {
            Trace.WriteLine("ERROR - (onFinish != null && Application.Current != null && Application.Current.Dispatcher != null && toReturn != null) - FAILED\nMusicSearcher.cs Line 115");
        }
    }
}
