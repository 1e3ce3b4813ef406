/*
 * Browses the remote file tree and moves files in both directions over the "FILE" tag. Browsing
 * works like this: cd and cdParent clear the listing and send "enumerate", the reply names the
 * entries, and one "info" request per entry follows. LoadFinished fires when all info replies are
 * in. For a Delphin-to-device transfer, "gather" replies are collected into requestedTransfers and
 * then "transfer" is sent. After that, "receive" and "send" messages alternate by file index until
 * the last file. isDoneLoading and isTransferring block directory changes while a listing or a
 * transfer is under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TorraNix.MibeBex.ClientSession
{
    public class FileReceiver : SocketReceiver
    {
        ClientService client;
        private const string tag = "FILE";
        /// <summary>
        /// False while info replies are outstanding; cd and cdParent do nothing until it is true
        /// again.
        /// </summary>
        bool isDoneLoading = true;
        /// <summary>
        /// Set by initTransfer and cleared when the last file completes or on CancelTransfer. While
        /// set, it blocks cd and setUseLocalFileSystem.
        /// </summary>
        bool isTransferring = false;
        public string currentDirectory = "/";
        /// <summary>
        /// Picks the direction word in the transfer request. It also decides whether
        /// updateFileInfos asks the remote side for a listing.
        /// </summary>
        bool useLocalFileSystem;
        /// <summary>
        /// Never reassigned in this class. It is stripped from remote paths to build the relative
        /// path written under destinationFolder.
        /// </summary>
        string selectionRoot = "/";
        string destinationFolder = "";
        /// <summary>
        /// One past the index of the last file confirmed, in both directions.
        /// </summary>
        int lastFileTransferred = 0;

        /// <summary>
        /// Files being transferred. Their list index is the index carried by the "send", "receive"
        /// and "listtransfer" messages.
        /// </summary>
        public List<FileInfo> requestedTransfers;
        /// <summary>
        /// Collects gather replies until their number reaches the requested total.
        /// </summary>
        List<FileInfo> gatheredFiles;
        public List<FileInfo> currentDirectoryFiles;
        /// <summary>
        /// Number of info replies expected for the current listing; set by each enumerate reply.
        /// </summary>
        int currentDirectoryFileCount = 0;

        public FileCallbacks callback;

        bool isGettingPasteLocation = false;

        public FileReceiver(ClientService client)
        {
            this.client = client;
            client.connectionManager.RegisterTaggedReceiver(tag, this);

            currentDirectoryFiles = new List<FileInfo>();
            gatheredFiles = new List<FileInfo>();
            requestedTransfers = new List<FileInfo>();
        }

        public void onReceive(string message)
        {
            // FileInfo strings use '+' between fields and have commas removed, so one FileInfo
            // fits into a single comma-separated field.
            string[] data = message.Split(',');
            string command = "";
            string arg0 = "";
            string arg1 = "";
            string arg2 = "";
            if (data.Length >= 1)
                command = data[0];
            if (data.Length >= 2)
                arg0 = data[1];
            if (data.Length >= 3)
                arg1 = data[2];
            if (data.Length >= 4)
                arg2 = data[3];
            switch (command)
            {
                case "refresh":
                    // Reloads the current directory, subject to cd's loading and transfer guards.
                    cd(currentDirectory);
                    break;
                case "enumerate":    //received list of filenames
                    {
                        // Names are separated by '+', and empty names are skipped. So "a++b" sends
                        // info requests for "a" and "b" and expects two replies.
                        string[] files = arg0.Split('+');
                        currentDirectoryFileCount = 0;

                        for (int i = 0; i < files.Length; i++)
                        {
                            if (files[i] != null && files[i].Length > 0)
                            {
                                client.connectionManager.Write(tag, "info," + files[i]);
                                currentDirectoryFileCount++;
                            }
                        }

                        // An empty listing sends no info requests, so loading has to finish here
                        // rather than in the info handler.
                        if (arg0.Length == 0)
                        {
                            System.Console.WriteLine(currentDirectory + " empty finished loading early");
                            isDoneLoading = true;
                            callback?.LoadFinished();
                        }
                    }
                    break;
                case "info":    //received fileinfo
                    // Replies with fewer than four '+' fields become null and are dropped. The
                    // list is re-sorted after each add so that directories come first, then
                    // entries in path order.
                    FileInfo fileInfo = FileInfo.fromData(arg0, false);
                    if (fileInfo != null)
                    {
                        currentDirectoryFiles.Add(fileInfo);
                        currentDirectoryFiles.Sort();
                        // Finishes when the count equals the expected total exactly; a later
                        // surplus reply does not fire LoadFinished again.
                        if (currentDirectoryFiles.Count == currentDirectoryFileCount)
                        {
                            System.Console.WriteLine("Info for " + currentDirectoryFileCount + " files loaded");
                            isDoneLoading = true;
                            callback?.LoadFinished();
                        }
                    }
                    break;
                case "gather":
                    {
                        int index;
                        int requestedTransferCount;
                        // Needs a numeric index and a numeric total; arg2 is one file's FileInfo
                        // string.
                        if (!int.TryParse(arg0, out index) || !int.TryParse(arg1, out requestedTransferCount))
                            break;

                        FileInfo delphinFile = FileInfo.fromData(arg2, false);
                        if (requestedTransferCount > 0 && index > -1 && delphinFile != null)
                        {
                            delphinFile.selected = false;
                            gatheredFiles.Add(delphinFile);
                            // Once the number of gathered files reaches the total, they replace
                            // the caller's list. The transfer then starts from selectionRoot into
                            // the current directory.
                            if (gatheredFiles.Count >= requestedTransferCount)
                            {
                                requestedTransfers.Clear();
                                requestedTransfers.AddRange(gatheredFiles);
                                initTransfer(selectionRoot, currentDirectory);
                            }
                        }
                    }
                    break;
                case "listtransfer":
                    // Replies with every requested file as "listtransfer,i,<FileInfo string>".
                    for (int i = 0; i < requestedTransfers.Count; i++)
                    {
                        client.connectionManager.Write(tag, "listtransfer," + i + "," + requestedTransfers[i]);
                    }

                    break;
                case "send":
                    {
                        // Worked example with 3 files. "send,0" only sends file 0. "send,2" marks
                        // file 1 done and sends file 2. "send,3" marks file 2 done and ends the
                        // transfer.
                        if (!int.TryParse(arg0, out int next))
                            break;
                        // callback is dereferenced here without a null check, so it must be set
                        // before transfers run.
                        callback.DatasetChanged();
                        // send,<i> confirms file i-1; send,<count> confirms the last one.
                        if (next > 0 && next <= requestedTransfers.Count)
                        {
                            requestedTransfers[next - 1].isTransferred = true;
                            lastFileTransferred = next;
                        }
                        if (next > -1 && next < requestedTransfers.Count)
                        {
                            // The whole local file is read from prefix plus pathFromRoot and sent
                            // as standard Base64.
                            client.connectionManager.Write(tag, "receive," + next + "," + requestedTransfers[next].getBase64());
                        }
                        if (next >= requestedTransfers.Count)
                        {
                            isTransferring = false;
                            useLocalFileSystem = false;
                            callback.TransferEnd();
                            // isTransferring is cleared before this call because cd ignores
                            // requests during a transfer.
                            cd(currentDirectory);
                        }
                    }
                    break;
                case "receive":
                    {
                        if (int.TryParse(arg0, out int next))
                        {
                            // The data comes in the URL-style alphabet and is converted by
                            // bytesFromJavaBase64.
                            var bytesFromJavaBase64 = FileInfo.bytesFromJavaBase64(arg1);
                            // Accepted only when the decoded size equals the length reported in
                            // the gather reply. On a mismatch or a failed write nothing is sent
                            // back, so no further file is requested.
                            if (next < requestedTransfers.Count && bytesFromJavaBase64.Length == requestedTransfers[next].length)
                            {
                                if (requestedTransfers[next].write(selectionRoot, destinationFolder, bytesFromJavaBase64))
                                {
                                    System.Console.WriteLine("Wrote " + bytesFromJavaBase64.Length + " bytes for file: " + requestedTransfers[next].relativePath(selectionRoot));
                                    requestedTransfers[next].isTransferred = true;
                                    lastFileTransferred = next + 1;
                                    callback?.DatasetChanged();

                                    // The last file ends the transfer locally before the final
                                    // "send,<count>" goes out.
                                    if (next == requestedTransfers.Count - 1)
                                    {
                                        System.Console.WriteLine("Transfer finished");
                                        isTransferring = false;
                                        useLocalFileSystem = false;
                                        cd(currentDirectory);
                                        callback.TransferEnd();
                                    }

                                    // Confirms this file and asks for the next one; for the last
                                    // file this sends "send,<count>".
                                    client.connectionManager.Write(tag, "send," + (next + 1));
                                }
                                else
                                {
                                    System.Console.WriteLine("Failed to write file for transfer: " + next);
                                }
                            }
                            else
                            {
                                System.Console.WriteLine("Failed to write file for transfer: " + next + " length mismatch");
                            }
                        }
                    }

                    break;
            }
        }

        public void cd(string directory)
        {

            // Ignored while a listing or transfer is running. The directory is used as given; no
            // trailing '/' is added here, unlike in cdParent.
            if (isDoneLoading && !isTransferring)
            {
                currentDirectory = directory;
                currentDirectoryFiles.Clear();
                callback?.LoadStart();
                updateFileInfos();
                System.Console.WriteLine("cd " + currentDirectory);
            }
        }

        /// <summary>
        /// Only directories are accepted. pathFromRoot "/sdcard/DCIM" becomes "/sdcard/DCIM/".
        /// </summary>
        public void cd(FileInfo file)
        {
            if (!file.isDirectory || !isDoneLoading || isTransferring)
                return;
            currentDirectory = file.pathFromRoot + "/";

            currentDirectoryFiles.Clear();
            updateFileInfos();
            callback?.LoadStart();
            System.Console.WriteLine("cd " + currentDirectory);
        }

        /// <summary>
        /// Sends one delete message per file as its FileInfo string. The local listing is not
        /// changed here.
        /// </summary>
        public void deleteFiles(List<FileInfo> files)
        {
            for (int i = 0; i < files.Count; i++)
            {
                client.connectionManager.Write(tag, "delete," + files[i]);
            }
        }

        /// <summary>
        /// Builds "gather,&lt;count&gt;,&lt;path&gt;+&lt;path&gt;+…", where every path is followed
        /// by '+'; two files give "/a+/b+". Until the gather replies replace it, requestedTransfers
        /// is the caller's list. gatheredFiles is reset so that replies from an earlier request do
        /// not count.
        /// </summary>
        public void InitTransferDelphinToDevice(List<FileInfo> requestedFiles, string destinationFolder)
        {
            this.destinationFolder = destinationFolder;
            gatheredFiles = new List<FileInfo>();
            string requestString = "";
            for (int i = 0; i < requestedFiles.Count; i++)
            {
                requestString += requestedFiles[i].pathFromRoot;
                requestString += "+";
            }

            requestedTransfers = requestedFiles;
            client.connectionManager.Write(tag, "gather," + requestedFiles.Count + "," + requestString);
        }

        /// <summary>
        /// Only clears local state; no message tells the remote side to stop.
        /// </summary>
        public void CancelTransfer()
        {
            if (isTransferring)
            {
                requestedTransfers.Clear();
                isTransferring = false;
                useLocalFileSystem = false;
                // isTransferring is cleared before this call; otherwise cd would ignore the
                // request.
                cd(currentDirectory);
                callback.TransferEnd();
            }
        }

        /// <summary>
        /// Uses the caller's list directly. With useLocalFileSystem set, the transfer request says
        /// "device", the current directory is the first location and prefix is the second.
        /// </summary>
        public void InitTransferDeviceToDelphin(List<FileInfo> files, string prefix)
        {
            requestedTransfers = files;
            useLocalFileSystem = true;
            initTransfer(currentDirectory, prefix);
        }

        /// <summary>
        /// callback must be set before this runs, since TransferStart is called without a null
        /// check.
        /// </summary>
        void initTransfer(string delphinLocation, string deviceLocation)
        {
            isTransferring = true;
            isGettingPasteLocation = false;
            callback.TransferStart();
            System.Console.WriteLine("requesting transfer of " + requestedTransfers.Count + " files ");
            // Carries the last index, not the count. For three files the message is
            // "transfer,device,2,<first location>,<second location>" or the same with "delphin".
            client.connectionManager.Write(tag, "transfer," + (useLocalFileSystem ? "device," : "delphin,") + (requestedTransfers.Count - 1) + "," + delphinLocation + "," + deviceLocation);
        }

        /// <summary>
        /// Resets to "/" and then calls cdParent. Because the parent of "/" is "/", the root of the
        /// chosen file system is listed.
        /// </summary>
        public void setUseLocalFileSystem(bool useLocalFileSystem)
        {
            if (!isTransferring)
            {
                this.useLocalFileSystem = useLocalFileSystem;
                currentDirectory = "/";
                cdParent();
            }
        }

        /// <summary>
        /// isDoneLoading is set to false before updateFileInfos, which then sets it to true right
        /// away for the local file system. For the remote one it stays false until the info replies
        /// arrive.
        /// </summary>
        public void cdParent()
        {
            if (!isDoneLoading)
                return;
            callback.LoadStart();
            // "/sdcard/DCIM/" becomes "/sdcard", and the '/' appended below gives "/sdcard/".
            currentDirectory = getParentDirectory();
            if (!currentDirectory.EndsWith("/"))
                currentDirectory += "/";
            currentDirectoryFiles.Clear();
            isDoneLoading = false;
            updateFileInfos();
            System.Console.WriteLine("cd " + currentDirectory);
        }

        void updateFileInfos()
        {
            // The local file system asks the phone for nothing, so its loading is done at once.
            isDoneLoading = useLocalFileSystem;
            if (!useLocalFileSystem)
                client.connectionManager.Write(tag, "enumerate," + currentDirectory);
        }

        /// <summary>
        /// Expects a trailing '/' and drops that last character before searching. "/sdcard/" gives
        /// "/", because the only '/' left sits at index 0. "/" also gives "/", since the search
        /// over an empty string finds nothing.
        /// </summary>
        string getParentDirectory()
        {
            int lastSep = currentDirectory.Substring(0, currentDirectory.Length - 1).LastIndexOf("/");
            if (lastSep > 0 && currentDirectory.Length > 1)
            {
                return currentDirectory.Substring(0, lastSep);
            }
            return "/";
        }
    }

    /// <summary>
    /// Describes one file or directory. For local entries, prefix plus pathFromRoot is the path on
    /// disk; remote entries use pathFromRoot alone.
    /// </summary>
    public class FileInfo : IComparable
    {
        public string prefix;
        public string pathFromRoot;
        public bool isLocal = false;
        public bool isDirectory = false;
        public long length;
        public long lastModified = 0;
        public bool selected = false;
        public bool isTransferred = false;

        /// <summary>
        /// Starts as a directory at "/"; fromData and fromPath overwrite these fields.
        /// </summary>
        public FileInfo(bool isLocal)
        {
            this.isLocal = isLocal;
            pathFromRoot = "/";
            isDirectory = true;
            length = 4096;
            lastModified = 0;
        }

        /// <summary>
        /// Deletes only local files; for remote entries it does nothing.
        /// </summary>
        public void delete()
        {
            if (isLocal)
            {
                System.IO.File.Delete(prefix + pathFromRoot);
            }
        }

        /// <summary>
        /// Resolves both the target and destinationFolder to full paths and returns false when the
        /// target does not lie under the folder. The comparison ignores case. For example, a
        /// relative path of "../x" is refused. Missing folders are created, and an existing file is
        /// overwritten.
        /// </summary>
        public bool write(string relativeStart, string destinationFolder, byte[] data)
        {
            string writePath = destinationFolder + "\\" + relativePath(relativeStart);
            string baseFull = System.IO.Path.GetFullPath(destinationFolder + "\\");
            if (!baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                baseFull += System.IO.Path.DirectorySeparatorChar;
            string writeFull = System.IO.Path.GetFullPath(writePath);
            if (!writeFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                return false;
            writePath = writeFull;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(writePath));
            System.IO.File.WriteAllBytes(writePath, data);
            return true;
        }

        public string getBase64()
        {
            return Convert.ToBase64String(System.IO.File.ReadAllBytes(prefix + pathFromRoot));
        }

        /// <summary>
        /// Returns the part after the last '/': "/a/b.txt" gives "b.txt", and a path without '/' is
        /// returned whole.
        /// </summary>
        public string getFileName()
        {
            return pathFromRoot.Substring(pathFromRoot.LastIndexOf("/") + 1);
        }

        /// <summary>
        /// Strips relativeStart only when the path begins with it: "/" and "/a/b" give "a/b";
        /// otherwise the full path is returned.
        /// </summary>
        public string relativePath(string relativeStart)
        {
            string result = pathFromRoot;
            if (result.StartsWith(relativeStart))
            {
                return result.Substring(relativeStart.Length);
            }
            return result;
        }

        /// <summary>
        /// Wire format "path+dir|file+length+lastModified", the same layout fromData parses. Commas
        /// are removed everywhere, including from the path, so the string fits into one
        /// comma-separated message field.
        /// </summary>
        public override string ToString()
        {
            string result = pathFromRoot + "+";
            if (isDirectory)
            {
                result += "dir" + "+";
            }
            else
            {
                result += "file" + "+";
            }
            result += length + "+";
            result += lastModified;
            return result.Replace(",", "");
        }

        /// <summary>
        /// lastModified is read as Unix milliseconds and shown as a short date in local time.
        /// </summary>
        public string getDateString()
        {
            System.DateTime dtDateTime = new System.DateTime(1970, 1, 1, 0, 0, 0, 0, System.DateTimeKind.Utc);
            dtDateTime = dtDateTime.AddMilliseconds(lastModified).ToLocalTime();
            return dtDateTime.ToShortDateString();
        }

        /// <summary>
        /// Sizes under 1024 bytes use "b". Otherwise the exponent picks the unit: 1536 gives
        /// exponent 1, and 1536 / 1024 = 1.5 prints as "1.5 KB".
        /// </summary>
        public string getSizeString()
        {
            if (isDirectory)
                return "";
            int k = 1024;
            string unit = "b";
            if (length < k)
                return string.Format("{0} {1}", length, unit);
            unit = unit.ToUpper();
            int i = (int)(Math.Log(length) / Math.Log(k));
            return string.Format("{0:##.##} {1}{2}", length / Math.Pow(k, i), "KMGTPEZY"[i - 1], unit);
        }

        /// <summary>
        /// Directories sort before files; within each group, paths are compared with the
        /// culture-aware string CompareTo.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (isDirectory && !(obj as FileInfo).isDirectory)
                return -1;
            if (!isDirectory && (obj as FileInfo).isDirectory)
                return 1;

            return pathFromRoot.CompareTo((obj as FileInfo).pathFromRoot);
        }

        public static byte[] bytesFromJavaBase64(string data)
        {
            // Conversion between Java base64 and standard Base64
            string s = data.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four characters: "YQ" becomes "YQ==", which decodes to the
            // single byte 0x61. A length that leaves remainder 1 is left as is, and
            // Convert.FromBase64String rejects it with a FormatException.
            switch (s.Length % 4)
            {
                case 0:
                    break;
                case 2:
                    s += "==";
                    break;
                case 3:
                    s += "=";
                    break;
                default:
                    break;
            }
            return Convert.FromBase64String(s);
        }

        /// <summary>
        /// Needs at least four '+' fields, otherwise it returns null, so a path containing '+'
        /// splits wrongly. Only "dir" marks a directory, and a length or time that doesn't parse
        /// becomes 0.
        /// </summary>
        public static FileInfo fromData(string data, bool isLocal)
        {
            string[] splits = data.Split('+');
            if (splits.Length >= 4)
            {
                FileInfo fileInfo = new FileInfo(isLocal);
                fileInfo.pathFromRoot = splits[0];
                fileInfo.isDirectory = splits[1].Equals("dir");
                if (long.TryParse(splits[2], out long lengthResult))
                {
                    fileInfo.length = lengthResult;
                }
                else
                {
                    fileInfo.length = 0;
                }

                if (long.TryParse(splits[3], out long lastModifiedResult))
                {
                    fileInfo.lastModified = lastModifiedResult;
                }
                else
                {
                    fileInfo.lastModified = 0;
                }

                return fileInfo;
            }

            return null;
        }

        /// <summary>
        /// Walks folders breadth-first and adds only files; directories are queued but not listed
        /// themselves. A folder whose contents can't be read is logged and skipped. A starting path
        /// that is a file yields just that file.
        /// </summary>
        public static List<FileInfo> gatherFiles(string path, string prefix)
        {
            List<FileInfo> result = new List<FileInfo>();
            Queue<string> folders = new Queue<string>();
            folders.Enqueue(path);
            while (folders.Count > 0)
            {
                path = folders.Dequeue();
                if (System.IO.Directory.Exists(path))
                {
                    try
                    {
                        string[] files = System.IO.Directory.GetFiles(path);
                        string[] dirs = System.IO.Directory.GetDirectories(path);
                        for (int i = 0; i < files.Length; i++)
                        {
                            result.Add(FileInfo.fromPath(files[i], prefix));
                        }
                        for (int i = 0; i < dirs.Length; i++)
                        {
                            folders.Enqueue(dirs[i]);
                        }
                    }
                    catch (Exception e) { System.Console.WriteLine(e.ToString()); }
                }
                else if (System.IO.File.Exists(path))
                {
                    result.Add(FileInfo.fromPath(path, prefix));
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the first path as the starting candidate, so an empty list throws when paths[0] is
        /// read.
        /// </summary>
        public static string getCommonPrefix(List<FileInfo> files)
        {
            string[] paths = new string[files.Count];
            for (int i = 0; i < paths.Length; i++)
            {
                paths[i] = files[i].pathFromRoot;
            }
            return Utils.CommonPrefix(paths[0], paths);
        }

        /// <summary>
        /// Cuts the prefix off by its length without comparing it and turns '\' into '/'. With
        /// prefix "C:\data", "C:\data\a\b.txt" becomes "/a/b.txt". Directories get no length or
        /// time, and a path that is neither a file nor a folder gives null.
        /// </summary>
        public static FileInfo fromPath(string path, string prefix)
        {
            if (System.IO.File.Exists(path))
            {
                var temp = System.IO.Path.GetFullPath(path);
                temp = temp.Substring(prefix.Length);
                temp = temp.Replace('\\', '/');
                FileInfo result = new FileInfo(true);
                result.prefix = prefix;
                result.pathFromRoot = temp;
                result.isDirectory = false;
                System.IO.FileInfo info = new System.IO.FileInfo(path);
                result.length = info.Length;
                result.lastModified = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
                return result;
            }
            else if (System.IO.Directory.Exists(path))
            {
                var temp = System.IO.Path.GetFullPath(path);
                temp = temp.Substring(prefix.Length);
                temp = temp.Replace('\\', '/');
                FileInfo result = new FileInfo(true);
                result.prefix = prefix;
                result.pathFromRoot = temp;
                result.isDirectory = true;
                return result;
            }
            return null;
        }
    }
}
