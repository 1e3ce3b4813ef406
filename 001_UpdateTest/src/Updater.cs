/*
 * Decides whether the application needs installing or updating and performs the install in the
 * working directory. CheckForUpdate turns the version comparison and the presence of two
 * executables into an InstallState. On completion of the download, Update removes the old
 * release's known files, extracts the archive, records the new version, creates a Start Menu
 * shortcut and launches the application. When the download fails, OfflineUpdate does the same from
 * the archive embedded in the resources, without recording a version. MoveToProgramFiles copies
 * the updater itself and restarts it there.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace UpdateTest {
    /// <summary>
    /// Result of CheckForUpdate. installed means current and complete, updateable means a newer
    /// remote version, and gone means current by version but with TorraNix.exe or ffmpeg.exe
    /// missing.
    /// </summary>
    enum InstallState {
        installed,
        updateable,
        gone
    }
    class Updater {
        Downloader downloader;

        public Updater() {
            downloader = new Downloader();
        }

        public InstallState CheckForUpdate() {

            // The version check comes first, so missing executables are reported as gone only when
            // no newer version exists.
            if(downloader.IsCurrentVersion() == false) {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: Install State: updateable");
                return InstallState.updateable;
            }else {

                if(!File.Exists("TorraNix.exe") || !File.Exists("ffmpeg.exe")) {
                    System.Diagnostics.Trace.WriteLine("ZALTATRA: Install State: gone");
                    return InstallState.gone;
                }
            }

            System.Diagnostics.Trace.WriteLine("ZALTATRA: Install State: installed");
            return InstallState.installed;

        }
        /// <summary>
        /// Only tests whether the working directory path contains "Program Files", so any such
        /// folder counts as installed.
        /// </summary>
        public bool isInstalled() {
            string curDir = Environment.CurrentDirectory;
            System.Diagnostics.Trace.WriteLine(curDir);
            if(!curDir.Contains("Program Files")) {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: not in program files");
                return false;
            }

            return true;
        }
        /// <summary>
        /// Copies the running Updater.exe into the fixed install folder, overwriting an earlier
        /// copy. It starts that copy with the folder as working directory so its relative paths
        /// resolve there. A failed copy is traced and the launch is still attempted, and the queued
        /// loop waits for the new process to respond before exiting.
        /// </summary>
        public void MoveToProgramFiles() {
            if(isInstalled()) {

            }else {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: Moving to Program Files");

                Directory.CreateDirectory(@"C:\Program Files\PridaNo\TorraNix\");

                try {
                    File.Copy(@".\Updater.exe", @"C:\Program Files\PridaNo\TorraNix\Updater.exe", true);
                }catch(Exception e) {
                    System.Diagnostics.Trace.WriteLine("ZALTATRA: Error update exists");
                    System.Diagnostics.Trace.WriteLine(e.StackTrace);
                }

                System.Diagnostics.Process copiedTest = new System.Diagnostics.Process();
                copiedTest.StartInfo.FileName = @"C:\Program Files\PridaNo\TorraNix\Updater.exe";
                copiedTest.StartInfo.WorkingDirectory = @"C:\Program Files\PridaNo\TorraNix\";
                System.Diagnostics.Trace.WriteLine("ZALTATRA: ReLaunching Updater.exe");
                copiedTest.Start();

                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    while(!copiedTest.Responding) {
                        System.Threading.Thread.Sleep(10);
                    }
                    Environment.Exit(0);
                });
            }
        }
        public void CreateStartMenuShortcuts(MainWindow mw) {
            System.Diagnostics.Trace.WriteLine("ZALTATRA: Creating Start Menu Shortcuts");
            string exePath = @"C:\Program Files\PridaNo\TorraNix\Updater.exe";

            // The shortcut goes into the all-users Start Menu and points at the installed
            // Updater.exe, so launching it runs the version check first.
            string startMenuFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Music Manager");

            if(!Directory.Exists(startMenuFolder)) {
                Directory.CreateDirectory(startMenuFolder);
            }

            string linkPath = System.IO.Path.Combine(startMenuFolder,"Music Manager.lnk");
            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            IWshRuntimeLibrary.IWshShortcut link = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(linkPath);
            link.Description = "Music Manager";
            link.TargetPath = exePath;
            link.Save();
        }

        /// <summary>
        /// On success the steps run in order: old files removed, archive extracted, archive
        /// deleted, then Version.txt set to the remote text kept by Downloader.IsCurrentVersion.
        /// </summary>
        public void Update(MainWindow mw) {
            downloader.DownloadReleaseZip(mw, this, () =>
            {
                CleanupOldRelease();
                    ExtractRelease(false);
                    File.Delete(GetZipVersion());
                downloader.SaveRemoteVersion();
                CreateStartMenuShortcuts(mw);

                    mw.LaunchZALTATRA();
            });

        }

        /// <summary>
        /// Called from the download-completion handler on error; Version.txt is not rewritten, so
        /// it keeps the previously installed version.
        /// </summary>
        public void OfflineUpdate(MainWindow mw) {
            mw.Dispatcher.InvokeAsync(() =>
            {
                mw.DownloadingLabel.Content = "Installing Update...";
            });

            CleanupOldRelease();
                ExtractRelease(true);
                File.Delete(GetZipVersion());

            CreateStartMenuShortcuts(mw);
            mw.LaunchZALTATRA();

        }

        /// <summary>
        /// Removing these first means none of them remains unless the new archive brings it back;
        /// files that are absent are skipped.
        /// </summary>
        private void CleanupOldRelease() {
            System.Diagnostics.Trace.WriteLine("ZALTATRA: Removing Old Release");
            string[] filesToDelete = {
                "TorraNix.exe",
                "ffmpeg.exe",
                "GongSolutions.WPF.DragDrop.dll",
                "policy.2.0.taglib-sharp.dll",
                "System.ValueTuple.dll",
                "taglib-sharp.dll"

            };
            for(int i = 0; i < filesToDelete.Length; i++) {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: Deleting: " + filesToDelete[i]); 
                if(File.Exists(filesToDelete[i])) {
                    File.Delete(filesToDelete[i]);
                }
            }
        }

        private void ExtractRelease(bool offline) {
            if(offline == false) {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: Extracting zip from downloaded zip");
                ZipFile.ExtractToDirectory(GetZipVersion(), ".", true);
            }else {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: Extracting Zip From Updater");
                byte[] bytes = GetBuiltInZip();
                File.WriteAllBytes(GetZipVersion(), bytes);
                ZipFile.ExtractToDirectory(GetZipVersion(), ".", true);
            }
        }
        /// <summary>
        /// Must give the same file name as Downloader's, because Update deletes the archive that
        /// Downloader wrote under it.
        /// </summary>
        private string GetZipVersion() {
            if(Environment.Is64BitOperatingSystem) {
                return "Release64.zip";
            }else {
                return "Release32.zip";
            }
        }

        private byte[] GetBuiltInZip() {
            if(Environment.Is64BitOperatingSystem) {
                return Properties.Resources.Release64;
            }else {
                return Properties.Resources.Release32;
            }
        }
    }
}
