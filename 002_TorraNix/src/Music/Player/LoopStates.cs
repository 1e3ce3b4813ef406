/*
 * Lists the player's loop modes: normal, repeat playlist, repeat song.
 */
namespace TorraNix.Music.Player
{
    internal enum LoopStates
    {
        normal,
        repeatPlaylist,
        repeatSong
    }
}
