using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using TorraNix.Music.Playlists;

namespace TorraNix
{
    /// <summary>
    /// Small helpers shared by the music, playlist and device code.
    /// </summary>
    public static class util
    {
        /// <summary>
        /// The file name without its folder and without ".m3u": ".\playlists\Rock.m3u" gives "Rock".
        /// </summary>
        public static string GetPlaylistNameFromPath(string path)
        {
            string name = path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
            if (name.EndsWith(PlaylistManager.extension))
            {
                name = name.Substring(0, name.Length - PlaylistManager.extension.Length);
            }
            return name;
        }

        /// <summary>
        /// The working folder, where Converter makes its out folder.
        /// </summary>
        public static string GetLocalDirectory()
        {
            return Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// Runs a command line such as "ffmpeg.exe -i ...": the first word is the program, the rest
        /// its arguments. A program that cannot be started is traced, and the caller finds no output.
        /// </summary>
        public static void RunCommand(string command, bool waitForExit, bool hideWindow, bool useShellExecute)
        {
            int split = command.IndexOf(' ');
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = split < 0 ? command : command.Substring(0, split);
            info.Arguments = split < 0 ? "" : command.Substring(split + 1);
            info.CreateNoWindow = hideWindow;
            info.UseShellExecute = useShellExecute;
            try
            {
                using (Process process = Process.Start(info))
                {
                    if (waitForExit)
                    {
                        process.WaitForExit();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine("Could not run " + command + "\n" + e);
            }
        }

        public static ImageSource GetImageStream(System.Drawing.Image image)
        {
            return MibeBex.ClientSession.Utils.BitmapImageFromBitmap(new System.Drawing.Bitmap(image));
        }

        /// <summary>
        /// The picture of a player, relative to the application: "Swimbuds MP3" gives
        /// "Resources/Swimbuds_MP3.png".
        /// </summary>
        public static string GetDeviceImagePath(string name)
        {
            return "Resources/" + name.Replace(' ', '_') + ".png";
        }

        public static int StringCompare(string first, string second)
        {
            return string.Compare(first, second, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// "1 hr 30 min" from an hour on, "3 min 20 sec" below that.
        /// </summary>
        public static string GetDurationString(TimeSpan span)
        {
            if (span.TotalHours >= 1)
            {
                return (int)span.TotalHours + " hr " + span.Minutes + " min";
            }
            return span.Minutes + " min " + span.Seconds + " sec";
        }
    }
}
