using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using TorraNix.Music.Playlists;

namespace TorraNix.Music.Player
{
    public class MusicPlayer
    {
        private bool isStopped = true;
        private Playlist currentlyPlaying;
        private MediaPlayer mediaPlayer;
        private MainWindow window;
        private DispatcherTimer timer;
        private bool isPaused;
        private bool isPlaying;
        private bool isShuffle;
        private LoopStates loopState;
        private int playLocation = 0;
        private List<SongData> songsToPlay;
        private SongData lastSong;
        private bool isMuted;
        private double lastVolume = 0.5;
        public MusicPlayer(MainWindow window)
        {
            this.window = window;
            timer = new DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(250);
            timer.Tick += Timer_Tick;
            timer.Start();
            mediaPlayer = new MediaPlayer();
            mediaPlayer.MediaEnded += MediaPlayer_MediaEnded;
            mediaPlayer.MediaOpened += MediaPlayer_MediaOpened;
            mediaPlayer.MediaFailed += MediaPlayer_MediaFailed;
            mediaPlayer.Volume = 0.5;
            window.SetVolume(0.5);
        }

        //callback for the timer, we may want to switch to an async thread in the future
        private void Timer_Tick(object sender, EventArgs e)
        {
            if(mediaPlayer.Source != null && lastSong != null)
            {
                // Progress and title are updated only once the song has a length and playback has
                // moved past zero.
                if(mediaPlayer.NaturalDuration != new Duration(TimeSpan.Zero) && mediaPlayer.Position != TimeSpan.Zero)
                {
                    window.SetSongProgress(mediaPlayer.Position, mediaPlayer.NaturalDuration.TimeSpan);
                    window.SetNowPlayingText(lastSong.Name, lastSong.Artist);
                }
            }
            else
            {
                window.SetNowPlayingText("", "");
            }
        }

        //callback for the media player
        private void MediaPlayer_MediaFailed(object sender, ExceptionEventArgs e)
        {
            // A file that fails to open is skipped by moving to the next song; repeat-song mode,
            // which stays on its song, steps past it first.
            if (loopState == LoopStates.repeatSong)
                playLocation++;
            PlayNext();
            return;
        }

        //callback for the media player
        private void MediaPlayer_MediaOpened(object sender, EventArgs e)
        {
            // Open loads asynchronously, so playback starts here once the file has opened.
            mediaPlayer.Play();
            isPlaying = true;
        }

        //callback for the media player
        private void MediaPlayer_MediaEnded(object sender, EventArgs e)
        {
            PlayNext();
        }

        //Play or Pause the playback
        public void PlayPause()
        {
            if(isStopped)
            {
                StartPlayback();
                window.SetPlayPauseState(isPaused);
                return;
            }
            if(isPaused)
            {
                isPaused = false;
                window.SetPlayPauseState(isPaused);
                mediaPlayer.Play();
            }
            else
            {
                isPaused = true;
                window.SetPlayPauseState(isPaused);
                mediaPlayer.Pause();
            }
        }

        //start the playback, if there's a playlist to play from
        private void StartPlayback()
        {
            if (currentlyPlaying != null)
            {
                if (songsToPlay == null)
                {
                    songsToPlay = currentlyPlaying.GetSongsOrdered();
                }
                // Playback resumes from the current queue position, or from the top once the
                // queue has played to its end.
                if (playLocation >= songsToPlay.Count)
                    playLocation = 0;
                PlayNext();
                return;
            }
        }

        //play the next song in the queue, contains case where the queue ends 
        private void PlayNext()
        {
            isStopped = false;
            isPaused = false;
            if (TryGetNextSong(out SongData foundFile))
            {
                lastSong = foundFile;
                mediaPlayer.Open(foundFile.GetUri());
                window.SetPlayPauseState(isPaused);
                return;
            }
            // Reached when the queue has no next song; PlayPause then goes through StartPlayback
            // again.
            isStopped = true;
            return;
        }

        //skip a song forward, an advantage to a forward/backward method is to have the same amount of clicks to get to the same song
        public void SkipForward()
        {
            PlayNext();
        }

        //skip a song backward, with a first click skipping to the beginning of the currently playing song
        //before going back to the last song on click 2.
        public void SkipBackward()
        {
            if (mediaPlayer.Position != TimeSpan.Zero)
            {
                // Within the first 3 seconds a press goes to the previous song; later it restarts
                // the current one. At position zero nothing happens.
                if (mediaPlayer.Position < TimeSpan.FromSeconds(3))
                {
                    if (playLocation > 1)
                    {
                        // playLocation points one past the song now playing, so stepping back two
                        // and calling PlayNext replays the previous song. Playing index 4 leaves
                        // playLocation at 5, which becomes 3, and PlayNext plays index 3.
                        playLocation -= 2;
                        PlayNext();
                    }
                    else
                    {
                        // At playLocation 1 the first song is playing, so it restarts instead.
                        mediaPlayer.Position = TimeSpan.Zero;
                    }
                }
                else
                {
                    mediaPlayer.Position = TimeSpan.Zero;
                }
            } 
        }

        //Toggle the shuffle state
        public void Shuffle()
        {
            isShuffle = !isShuffle;
            // Leaving repeat-song goes back to one past the song now playing.
            if (loopState == LoopStates.repeatSong && !isStopped)
                playLocation++;
            // Turning shuffle on or off resets looping to normal.
            loopState = LoopStates.normal;
        }

        //Toggle the Loop state
        public void Loop()
        {
            switch (loopState)
            {
                case LoopStates.normal:
                    {
                        loopState = LoopStates.repeatPlaylist;
                        // Choosing any loop mode turns shuffle off. The modes cycle normal,
                        // repeatPlaylist, repeatSong, normal.
                        isShuffle = false;
                        break;
                    }
                case LoopStates.repeatPlaylist:
                    {
                        loopState = LoopStates.repeatSong;
                        // Repeat-song plays the song at playLocation, so it steps back from one
                        // past the song now playing to that song.
                        if (playLocation > 0 && !isStopped)
                            playLocation--;
                        isShuffle = false;
                        break;
                    }
                case LoopStates.repeatSong:
                    {
                        loopState = LoopStates.normal;
                        // Back to one past the song now playing.
                        if (!isStopped)
                            playLocation++;
                        isShuffle = false;
                        break;
                    }
            }
        }

        //set the song location to play, this has the benefit of calculating once for the duration of the song.
        public void SetProgress(double value)
        {
            if(value <= 99 && value >= 0 && !isStopped)
            {
                // value is a percentage of the song length, so 50 on a 200 second song seeks to
                // 100 seconds. Values above 99 or below 0 are ignored, and so is a stopped player.
                double pos = (mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds / 100.0f) * value;
                mediaPlayer.Position = TimeSpan.FromSeconds(pos);
            }
        }

        //supports muting and restoring the last used volume
        public void SetVolume(double value, bool ignoreMute)
        {
            // Mute calls back in with ignoreMute true, so this branch does not call Mute again.
            if(!ignoreMute)
            {
                if (value == 0)
                {
                    if (!isMuted)
                    {
                        Mute();
                    }
                }
                else if (value != 0)
                {
                    if (isMuted)
                    {
                        isMuted = false;
                        window.SetMuted(isMuted);
                    }
                }
            }

            // Values outside 0 to 1 leave the volume unchanged, though the mute state above has
            // already been updated.
            if (value <= 1 && value >= 0)
            {
                mediaPlayer.Volume = value;
            }
        }

        //Toggle the mute state
        public void Mute()
        {
            if (isMuted)
            {
                SetVolume(lastVolume, true);
                isMuted = false;
            }
            else
            {
                // Kept so unmuting restores the level in use before muting.
                lastVolume = mediaPlayer.Volume;
                SetVolume(0, true);
                isMuted = true;
            }
            window.SetMuted(isMuted);
        }

        public void SetPlaylistToPlay(Playlist toPlay)
        {
            currentlyPlaying = toPlay;
            // The new list replaces the queue and plays from its start.
            songsToPlay = currentlyPlaying.GetSongsOrdered();
            playLocation = 0;
        }

        public void TryPlaySong(SongData toPlay, Playlist playlist)
        {
            // Reference comparison; a different Playlist object resets the queue.
            if(currentlyPlaying != playlist)
            {
                SetPlaylistToPlay(playlist);
            }
            if(songsToPlay.Contains(toPlay))
            {
                // IndexOf finds the first occurrence, and PlayNext then plays from that index.
                playLocation = songsToPlay.IndexOf(toPlay);
                PlayNext();
            }
        }

        //get the next song from the order it was added, non shuffled
        private bool TryGetNextSong(out SongData song)
        {
            if (songsToPlay == null || songsToPlay.Count == 0)
            {
                song = null;
                return false;
            }
            if (isShuffle)
            {
                if (playLocation < songsToPlay.Count)
                {
                    song = songsToPlay[playLocation];
                    playLocation++;
                    return true;
                }
            }
            else
            {
                switch (loopState)
                {
                    case LoopStates.normal:
                        {
                            if (playLocation < songsToPlay.Count)
                            {
                                song = songsToPlay[playLocation];
                                playLocation++;
                                return true;
                            }
                            break;
                        }
                    case LoopStates.repeatPlaylist:
                        {
                            if (playLocation < songsToPlay.Count)
                            {
                                song = songsToPlay[playLocation];
                                playLocation++;
                                return true;
                            }
                            //can't use else due to looping list
                            if (loopState == LoopStates.repeatPlaylist)
                            {
                                // Wraps to the start. The inner check only fails for an empty
                                // list, which is handled above.
                                playLocation = 0;
                                if (playLocation < songsToPlay.Count)
                                {
                                    song = songsToPlay[playLocation];
                                    playLocation++;
                                    return true;
                                }
                            }
                            break;
                        }
                    case LoopStates.repeatSong:
                        {
                            if (playLocation < songsToPlay.Count)
                            {
                                // playLocation is not advanced, so each PlayNext, including the
                                // one from MediaEnded, reopens the same song.
                                song = songsToPlay[playLocation];
                                return true;
                            }
                            break;
                        }
                }
            }
            song = null;
            return false;
        }
    }
}
