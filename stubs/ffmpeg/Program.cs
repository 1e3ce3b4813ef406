// Stand-in for ffmpeg.exe, which no registry serves. TorraNix's Converter runs
// "ffmpeg.exe -i <song> <out\...\song.mp3>" to turn a song that a player cannot play into MP3;
// this takes only that form and hands the work to NAudio's Media Foundation reader and MP3
// encoder, so like the program it runs on Windows only. An input that cannot be read or encoded
// leaves no output file.
using System;
using System.IO;
using NAudio.Wave;

namespace FfmpegStandIn
{
    internal static class Program
    {
        /// <summary>
        /// The sample rates that the Media Foundation MP3 encoder takes; others go to 44.1 kHz.
        /// </summary>
        private static readonly int[] encoderRates = { 32000, 44100, 48000 };

        private static int Main(string[] args)
        {
            if (args.Length != 3 || args[0] != "-i")
            {
                Console.Error.WriteLine("usage: ffmpeg -i <input> <output.mp3>");
                return 1;
            }
            string output = args[2];
            try
            {
                using (MediaFoundationReader reader = new MediaFoundationReader(args[1]))
                {
                    WaveFormat format = reader.WaveFormat;
                    if (format.BitsPerSample == 16 && Array.IndexOf(encoderRates, format.SampleRate) >= 0)
                    {
                        MediaFoundationEncoder.EncodeToMp3(reader, output);
                    }
                    else
                    {
                        using (MediaFoundationResampler resampler = new MediaFoundationResampler(reader, new WaveFormat(44100, 16, format.Channels)))
                        {
                            MediaFoundationEncoder.EncodeToMp3(resampler, output);
                        }
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(args[1] + ": " + e.Message);
                File.Delete(output);
                return 1;
            }
        }
    }
}
