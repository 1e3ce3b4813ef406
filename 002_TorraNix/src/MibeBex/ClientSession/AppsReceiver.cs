/*
 * Loads the list of apps on the connected device over the "APPS" tag as a chain of requests.
 * UpdateData asks for a count, and each count reply sends one list request per index. Each first
 * label reply sends an icon request for that index. Once every slot has both a label and an icon,
 * the class asks for favorites. Replies all come through onReceive and fill appsList by index, and
 * favorites are matched to those entries by label. AppInfo holds one entry and turns the icon
 * string it receives into a Bitmap.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;

namespace TorraNix.MibeBex.ClientSession
{
    /// <summary>
    /// Registers itself for "APPS" messages when constructed. All state is indexed by the app
    /// position that the device reports.
    /// </summary>
    public class AppsReceiver : SocketReceiver
    {
        ClientService client;
        const string tag = "APPS";
        /// <summary>
        /// Replaced with a new array on each accepted count reply. An entry stays null until a list
        /// or icon reply for that index arrives.
        /// </summary>
        public AppInfo[] appsList;
        /// <summary>
        /// Four slots filled by matching labels. A slot stays null when no loaded app has that
        /// label.
        /// </summary>
        public AppInfo[] favorites;
        int appCount = 0;
        /// <summary>
        /// Counts accepted label replies. It only ever grows, and AllAppsLoaded uses it as a quick
        /// gate before checking each entry.
        /// </summary>
        int loadedLabels = 0;
        int loadedIcons = 0;

        public AppsReceiver(ClientService client)
        {
            this.client = client;
            client.connectionManager.RegisterTaggedReceiver(tag, this);
        }

        /// <summary>
        /// Sends only the count request; the list, icon and favorites requests follow from the
        /// replies.
        /// </summary>
        public void UpdateData()
        {
            client.connectionManager.Write(tag, "count");
        }

        public void Launch(int i)
        {
            // Indexes outside the loaded count send nothing; with appCount 5, Launch(5) and
            // Launch(-1) are dropped.
            if (i >= 0 && i < appCount)
                client.connectionManager.Write(tag, "launch," + i);
        }

        public void onReceive(string message)
        {
            // Missing fields stay empty strings. For example, "icon,3,abc" gives command "icon",
            // data0 "3" and data1 "abc".
            string[] token = message.Split(',');
            string command = "";
            string data0 = "";
            string data1 = "";
            if (token.Length >= 1)
                command = token[0];
            if (token.Length >= 2)
                data0 = token[1];
            if (token.Length >= 3)
                data1 = token[2];

            switch (command)
            {
                // A label may hold commas, so a label takes the rest of the message.
                case "favorites":
                    onFavorites(string.Join(",", token.Skip(1)));
                    break;
                case "list":
                    onList(data0, string.Join(",", token.Skip(2)));
                    break;
                case "icon":
                    onIcon(data0, data1);
                    break;
                case "count":
                    onCount(data0);
                    break;
            }
        }

        /// <summary>
        /// Expects at least four names joined by '_'; names past the fourth are ignored. If two
        /// apps share a label, the one with the higher index ends up in the slot. Listeners are
        /// notified only when four or more names arrive.
        /// </summary>
        void onFavorites(string data0)
        {
            var split = data0.Split('_');
            if (split.Length >= 4)
            {
                favorites = new AppInfo[4];
                for (int i = 0; i < appCount; i++)
                {
                    AppInfo current = appsList[i];
                    if (current != null)
                    {
                        for (int j = 0; j < 4; j++)
                        {
                            if (current.label == split[j])
                            {
                                favorites[j] = current;
                            }
                        }
                    }
                }
                client.CallOnDataUpdateListeners();
            }
        }

        /// <summary>
        /// The index must parse and lie within the current count. A label is stored only once per
        /// entry, so a repeated list reply changes nothing and sends no second icon request.
        /// </summary>
        void onList(string data0, string data1)
        {
            if (int.TryParse(data0, out int result))
            {
                if (result >= 0 && result < appCount)
                {
                    if (appsList[result] == null)
                        appsList[result] = new AppInfo(result);
                    if (appsList[result].label == "")
                    {
                        appsList[result].label = data1;
                        // Icons are requested only after their label arrives, so icon replies
                        // always follow label replies for the same index.
                        client.connectionManager.Write(tag, "icon," + result);
                        loadedLabels++;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same index guards as onList, and the first icon for an entry wins.
        /// </summary>
        void onIcon(string data0, string data1)
        {
            if (int.TryParse(data0, out int result))
            {
                if (result >= 0 && result < appCount)
                {
                    if (appsList[result] == null)
                        appsList[result] = new AppInfo(result);
                    if (appsList[result].icon == null)
                    {
                        appsList[result].setIconFromString(data1);
                        loadedIcons++;
                    }
                }
            }
            // Checked after every icon reply, including ignored ones, so an icon reply arriving
            // after everything is loaded sends another favorites request.
            if (AllAppsLoaded())
                client.connectionManager.Write(tag, "favorites");
        }

        /// <summary>
        /// A count of zero or less, or one that doesn't parse, is ignored and the previous list
        /// stays. A count of 3 sends "list,0", "list,1" and "list,2".
        /// </summary>
        void onCount(string data0)
        {
            if (int.TryParse(data0, out int result))
            {
                if (result > 0)
                {
                    appCount = result;
                    appsList = new AppInfo[appCount];
                    for (int i = 0; i < appCount; i++)
                    {
                        client.connectionManager.Write(tag, "list," + i);
                    }
                }
            }
        }

        /// <summary>
        /// The counters must first reach appCount. After that, every slot must exist with a
        /// non-empty label and a non-null icon; one gap returns false.
        /// </summary>
        bool AllAppsLoaded()
        {
            if (loadedIcons >= appCount && loadedLabels >= appCount)
            {
                for (int i = 0; i < appCount; i++)
                {
                    if (appsList[i] != null)
                    {
                        if (appsList[i].label == "" || appsList[i].icon == null)
                            return false;
                    }
                    else
                        return false;
                }

                return true;
            }

            return false;
        }
    }

    /// <summary>
    /// One app entry. AppsReceiver treats an empty label and a null icon as "not yet loaded".
    /// </summary>
    public class AppInfo
    {
        public string label = "";
        public string packageLabel = "";
        public Bitmap icon = null;
        public int i;

        public AppInfo(int i)
        {
            this.i = i;
        }

        public AppInfo(string label, Bitmap icon, int i)
        {
            this.i = i;
            this.label = label;
            this.icon = icon;
        }

        /// <summary>
        /// Converts the string to bytes and decodes them as a PNG. OnLoad reads the pixels right
        /// away, while the stream is open, and the first frame becomes the Bitmap.
        /// </summary>
        public void setIconFromString(string iconString)
        {
            PngBitmapDecoder decoder = new PngBitmapDecoder(new MemoryStream(Utils.hexStringToByteArray(iconString)),
    System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
    System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
            icon = Utils.BitmapFromSource(decoder.Frames.First());
        }

        /// <summary>
        /// Builds a new BitmapImage from the icon on every call; nothing is cached.
        /// </summary>
        public BitmapImage getImage()
        {
            return Utils.BitmapImageFromBitmap(icon);
        }

        public System.Windows.Media.ImageBrush GetImageBrush()
        {
            return new System.Windows.Media.ImageBrush(getImage());
        }
    }
}
