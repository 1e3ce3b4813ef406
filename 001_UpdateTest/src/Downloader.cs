/*
 * Checks a remote version file against a local Version.txt and downloads the release archive that
 * matches the operating system's bitness. IsCurrentVersion briefly replaces Version.txt with the
 * downloaded copy so GetVersion can parse it. It keeps that text in remoteVersionTxt and then
 * restores the installed text, and SaveRemoteVersion writes the kept text once a release is in
 * place. DownloadReleaseZip passes completion to a callback, or to the updater's offline install
 * on a download error. All files resolve against the current working directory.
 */
using System;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace UpdateTest {
    class Downloader {
        static Uri versionUri = new Uri("https://downloads.example/musicmanager/Version.txt");
        static Uri release32Uri = new Uri("https://downloads.example/musicmanager/Release32.zip"); 
        static Uri release64Uri = new Uri("https://downloads.example/musicmanager/Release64.zip");

        /// <summary>
        /// Remote version text captured by IsCurrentVersion; SaveRemoteVersion depends on
        /// IsCurrentVersion having run first.
        /// </summary>
        string remoteVersionTxt;

        public void SaveRemoteVersion() {
            File.WriteAllText("Version.txt", remoteVersionTxt);
        }

        /// <summary>
        /// Returns {major, minor, build} from Version.txt, first fetching the remote file when the
        /// local one is missing or lacks exactly three dot-separated parts. A parse failure, a
        /// missing part or a read error yields {0, 0, 0}. int.TryParse allows surrounding
        /// whitespace, so "1.4.2" followed by a newline gives {1, 4, 2}.
        /// </summary>
        public int[] GetVersion() {
            int major = 0;
            int minor = 0;
            int build = 0;

            if(VerifyVersionTxt() == false) {
                DownloadVersionTxt();
            }

            try {
                string[] split = File.ReadAllText("Version.txt").Split('.');
                if(int.TryParse(split[0],out major) && int.TryParse(split[1],out minor) && int.TryParse(split[2],out build)) {
                    System.Diagnostics.Trace.WriteLine("ZALTATRA: Version: " + major.ToString() + ":" + minor.ToString() + ":" + build.ToString());
                    return new int[] { major, minor, build };
                }else {
                    System.Diagnostics.Trace.WriteLine("ZALTATRA: Version: " + major.ToString() + ":" + minor.ToString() + ":" + build.ToString());
                    return new int[] { 0, 0, 0 };
                }
            }catch {
                return new int[] { 0, 0, 0 };
            }
            


        }

        public bool IsCurrentVersion() {
            // Version.txt names the installed release: 0.0.0 while there is none, and the
            // remote version only once that release is extracted (SaveRemoteVersion).
            if(VerifyVersionTxt() == false) {
                File.WriteAllText("Version.txt", "0.0.0");
            }
            string installedVersionTxt = File.ReadAllText("Version.txt");
            int[] currentVersion = GetVersion();
            // Replaces Version.txt with the remote copy. If that fails the file is absent,
            // GetVersion tries the download once more, and it then falls back to {0, 0, 0}.
            DownloadVersionTxt();
            int[] remoteVersion = GetVersion();
            // Keep the downloaded text for SaveRemoteVersion, or the installed text if nothing
            // arrived, then write the installed text back so Version.txt still names what is
            // installed.
            remoteVersionTxt = File.Exists("Version.txt") ? File.ReadAllText("Version.txt") : installedVersionTxt;
            File.WriteAllText("Version.txt", installedVersionTxt);

            // Compares part by part from major down, and the first differing part decides.
            // Installed 1.2.3 against remote 1.3.0: major ties, minor 3 > 2, so false (update
            // needed); equal versions return true.
            if(currentVersion.Length == remoteVersion.Length) {
                for(int i = 0; i < remoteVersion.Length;i++) {
                    if(remoteVersion[i] > currentVersion[i]) {
                        return false;
                    }
                    if(remoteVersion[i] < currentVersion[i]) {
                        return true;
                    }
                }
                return true;
            }
            return true;

        }

        private bool VerifyVersionTxt() {
            
            if(File.Exists("Version.txt") == false) {
                return false;
            }

            if(File.ReadAllText("Version.txt").Split('.').Length != 3) {
                return false;
            }


            return true;
        }


        /// <summary>
        /// Deletes any existing Version.txt first, so a failed download leaves no file rather than
        /// the old one; web errors are only traced.
        /// </summary>
        private void DownloadVersionTxt() {
            System.Diagnostics.Trace.WriteLine("ZALTATRA: Download version txt");
            if(File.Exists("Version.txt")) {
                File.Delete("Version.txt");
            }

            using(var webClient = new WebClient()) {
                try {
                    webClient.DownloadFile(versionUri, "Version.txt");
                }catch(WebException e) {
                    System.Diagnostics.Trace.WriteLine(e.StackTrace);
                }
            }
            
        }
        /// <summary>
        /// Starts an asynchronous download of the bitness-matching archive and returns at once.
        /// Progress goes to the window's bar, success runs onDownloadFinished, and an error
        /// reported on completion switches to the updater's embedded-release install.
        /// </summary>
        public void DownloadReleaseZip(MainWindow mw, Updater updater, Action onDownloadFinished) {
            System.Diagnostics.Trace.WriteLine("ZALTATRA: Download release zip");
            if(File.Exists(GetZipVersion())) {
                File.Delete(GetZipVersion());
            }
            using(var webClient = new WebClient()) {
                try {
                    webClient.DownloadProgressChanged += new System.Net.DownloadProgressChangedEventHandler(mw.webClient_DownloadProgressChanged);
                    webClient.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler((object sender, AsyncCompletedEventArgs e) =>
                    {
                        if(e.Error == null) {
                            onDownloadFinished();
                        }else {
                            updater.OfflineUpdate(mw);
                        }
                    });
                    webClient.DownloadFileAsync(GetUriVersion(), GetZipVersion());

                }catch(WebException e) {
                    System.Diagnostics.Trace.WriteLine(e.StackTrace);
                }
            }

        }

        private Uri GetUriVersion() {
            if(Environment.Is64BitOperatingSystem) {
                return release64Uri;
            }else {
                return release32Uri;
            }
        }
        private string GetZipVersion() {
            if(Environment.Is64BitOperatingSystem) {
                return "Release64.zip";
            }else {
                return "Release32.zip";
            }
        }
    }
}
