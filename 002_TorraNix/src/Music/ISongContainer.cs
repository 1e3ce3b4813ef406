/*
 * Declares a source that returns its songs as an ordered list.
 */
using System.Collections.Generic;

namespace TorraNix.Music
{
    public interface ISongContainer
    {
        List<SongData> GetSongsOrdered();
    }
}
