/*
 * Describes one song to convert to a requested audio format and carries the result from the
 * Converter worker back to a caller that waits on it. The ticket puts itself in the converter
 * queue when it is built. The worker then fills ConvertedVersion or sets didConversionFail, and
 * GetConvertedVersion polls those fields.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using TorraNix.Devices;

namespace TorraNix.Music
{
    public class SongConverterTicket
    {
        public SongData toConvert;
        public SongData ConvertedVersion;

        public AudioFormat requestedFormat;

        /// <summary>
        /// The converter queue does not consult this flag; it only decides whether
        /// GetConvertedVersion waits.
        /// </summary>
        public bool needsConversion;
        public bool isConversionFinished;
        public bool didConversionFail;

        public SongConverterTicket(SongData toConvert, bool needsConversion, AudioFormat format)
        {
            this.toConvert = toConvert;
            this.needsConversion = needsConversion;
            this.requestedFormat = format;

            isConversionFinished = false;
            didConversionFail = false;

            // Last, as the converter thread may finish the ticket at once.
            Converter.GetInstance().EnqueueTicket(this);
        }

        public void SetConverted(SongData converted)
        {
            // Assigned before the flag, so a caller that sees isConversionFinished finds the value
            // already set.
            ConvertedVersion = converted;

            isConversionFinished = true;
        }
      
        public bool ConvertedVersionExists()
        {
            return File.Exists(GetConversionPath());
        }

        public void EnsurePath()
        {
            Directory.CreateDirectory(Directory.GetParent(GetConversionPath()).FullName);
        }

        /// <summary>
        /// For a path of Album\Song.flac and an extension of .mp3, the result is the local
        /// directory followed by \out\Album\Song.mp3.
        /// </summary>
        public string GetConversionPath()
        {
            // Join puts one separator between the folder and a path that may start with one or not.
            string path = Path.Join(util.GetLocalDirectory() + @"\out", Path.ChangeExtension(toConvert.path, requestedFormat.extension));
            // A path of 259 characters or more is replaced by a flat one under out\long. It uses
            // the file name without its folders and appends the extension as it is.
            if (path.Length >= 259)
            {
                Trace.WriteLine(path + "\ntoo long");
                return util.GetLocalDirectory() + @"\out\long\" + Path.GetFileNameWithoutExtension(toConvert.path) + requestedFormat.extension;
            }
            return path;
        }

        public SongData GetConvertedVersion()
        {
            if (!needsConversion)
            {
                return toConvert;
            }
            // Blocks the caller, checking every 10 ms, and returns null once the worker marks the
            // conversion as failed.
            while (!isConversionFinished)
            {
                Thread.Sleep(10);
                if (didConversionFail)
                {
                    return null;
                }
            }

            return ConvertedVersion;
        }
    }
}
