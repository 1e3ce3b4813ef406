/*
 * Converts audio files with ffmpeg on one background thread, fed by a queue of SongConverterTicket
 * objects. GetInstance lazily creates the single instance and starts its worker, and each ticket
 * enqueues itself. The worker takes one ticket about every 100 ms and runs ffmpeg unless the
 * output file already exists. It reports back through SetConverted or didConversionFail.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorraNix.Music
{
    public class Converter
    {
        private static Converter sharedInstance;

        private Thread conversionThread;
        private Queue<SongConverterTicket> toConvert;

        private Converter()
        {
            // Relative to the current working directory, whereas output paths are built from
            // util.GetLocalDirectory.
            Directory.CreateDirectory(@".\out\");
            toConvert = new Queue<SongConverterTicket>();
        }

        public static Converter GetInstance()
        {
            if(sharedInstance == null)
            {
                sharedInstance = new Converter();
                sharedInstance.Start();
            }
            return sharedInstance;
        }

        public void EnqueueTicket(SongConverterTicket ticket)
        {
            lock (toConvert)
            {
                toConvert.Enqueue(ticket);
            }
        }

        public void Start()
        {
            conversionThread = new Thread(Run);
            conversionThread.IsBackground = true;
            conversionThread.Start();
        }

        void Run()
        {
            while (true)
            {
                // Handles one ticket per pass and then sleeps 100 ms, so a queue of n tickets
                // takes at least n tenths of a second.
                if (toConvert.Count > 0)
                {
                    SongConverterTicket next;
                    lock (toConvert)
                    {
                        next = toConvert.Dequeue();
                    }

                    SongData converted = Convert(next);
                    if (converted != null)
                    {
                        next.SetConverted(converted);
                    }
                    else
                    {
                        next.didConversionFail = true;
                    }
                }
                Thread.Sleep(100);
            }
        }


        SongData Convert(SongConverterTicket ticket)
        {
            // A finished ticket is returned as it is, without touching the file system.
            if (ticket.isConversionFinished)
            {
                return ticket.ConvertedVersion;
            }

            string command = MakeConversionCommand(ticket);
            // An existing output file counts as already converted, so ffmpeg is skipped.
            if (!ticket.ConvertedVersionExists())
            {
                // Creates the output folder first so ffmpeg can write into it.
                ticket.EnsurePath();
                util.RunCommand(command, true, true, false);
            }

            // Success is judged only by whether the output file exists afterwards.
            if (ticket.ConvertedVersionExists())
            {
                return SongData.Build(new FileInfo(ticket.GetConversionPath()), util.GetLocalDirectory() + @"\out\");
            }
            else
            {
                return null;
            }
        }

        string MakeConversionCommand(SongConverterTicket ticket)
        {
            // Both paths are quoted so spaces survive, and ffmpeg picks the output format from the
            // target file's extension. The source path is parentPath and path joined with no
            // separator added.
            string command = "ffmpeg.exe -i " + "\"" + ticket.toConvert.parentPath + ticket.toConvert.path + "\"" + " " + "\"" + ticket.GetConversionPath() + "\"";
            Trace.WriteLine(command);
            return command;
        }
    }
}
