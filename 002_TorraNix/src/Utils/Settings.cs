using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorraNix.Utils
{
    /// <summary>
    /// String settings kept between runs, one "key=value" line each in a plain text file in the
    /// user's application data folder.
    /// </summary>
    public static class Settings
    {
        private static readonly string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorraNix", "settings.txt");

        public static string readString(string key, string defaultValue)
        {
            // Each read parses the whole file again. With no file, every key gives its default.
            return ReadAll().TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void write(string key, string value)
        {
            Dictionary<string, string> settings = ReadAll();
            settings[key] = value;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Rewrites the whole file. Keys must hold no '='; values may, since only the first '='
            // splits.
            File.WriteAllLines(path, settings.Select(setting => setting.Key + "=" + setting.Value));
        }

        private static Dictionary<string, string> ReadAll()
        {
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int separator = line.IndexOf('=');
                    // Lines without '=' or with an empty key are skipped. For a repeated key, the
                    // last line wins.
                    if (separator > 0)
                    {
                        settings[line.Substring(0, separator)] = line.Substring(separator + 1);
                    }
                }
            }
            return settings;
        }
    }
}
