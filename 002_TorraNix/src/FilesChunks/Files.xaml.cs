/*
 * A WPF user control that browses a remote directory tree through the client's fileReceiver and
 * hands upload or download lists to TransferChunk. The constructor registers the control as the
 * receiver's callback, so the receiver drives LoadStart, LoadFinished, TransferStart,
 * DatasetChanged and TransferEnd. LoadStart empties filesToDisplay, and LoadFinished refills it
 * from currentDirectoryFiles and then rebuilds one FileInfoControl per entry on the UI thread.
 * Selection is kept on the FileInfo objects themselves. A file drop, a playlist send or a download
 * of the selected entries each builds filesToRequest and passes it to TransferChunk.setTransfers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using TorraNix.Music.Playlists;
using TorraNix.MibeBex.ClientSession;
using Microsoft.WindowsAPICodePack.Dialogs;

namespace TorraNix.FilesChunks
{
    /// <summary>
    /// Interaction logic for Files.xaml
    /// </summary>
    public partial class Files : UserControl, FileCallbacks
    {
        MainWindow main;
        public ClientService client;
        /// <summary>
        /// Entries of the current remote directory. LoadStart clears it and LoadFinished appends to
        /// it, and the selection, delete and download code reads each entry's selected flag from
        /// here.
        /// </summary>
        List<MibeBex.ClientSession.FileInfo> filesToDisplay;
        /// <summary>
        /// One control per filesToDisplay entry, in the same order. updateUI rebuilds it, and
        /// SelectAll_Click and SelectNone_Click walk it.
        /// </summary>
        List<FileInfoControl> fileControls;
        /// <summary>
        /// The list most recently handed to TransferChunk. Download_Click clears and refills this
        /// same list, while Tab_Drop and Playlist_Click replace it with a new one.
        /// </summary>
        List<MibeBex.ClientSession.FileInfo> filesToRequest;
        /// <summary>
        /// Passed to every setTransfers call. It is false for local sources (a drop or a playlist)
        /// and true for selected remote entries. TransferStart forwards whatever value the last
        /// request left here.
        /// </summary>
        bool filesFromDelphin;
        /// <summary>
        /// While set, navigation, selection, deletion and transfer requests are ignored. It is
        /// set in TransferStart and cleared in TransferEnd.
        /// </summary>
        bool transfering;

        public Files(MainWindow main, ClientService client)
        {
            this.main = main;
            this.client = client;
            // Registered first so that the receiver's load and transfer events reach this control.
            client.fileReceiver.callback = this;
            filesToDisplay = new List<MibeBex.ClientSession.FileInfo>();
            fileControls = new List<FileInfoControl>();
            filesToRequest = new List<MibeBex.ClientSession.FileInfo>();

            client.fileReceiver.setUseLocalFileSystem(false);

            InitializeComponent();

            // Keeps the combo box and button in step with later playlist changes. The block after
            // it applies the same check once, for the state at construction.
            main.playlistManager.AddPlaylistChangeCallback(() =>
            {
                if (main.playlistManager.getPlaylistCount() > 0)
                {
                    PlaylistCombo.ItemsSource = main.playlistManager.GetPlaylistComboBoxItems();
                    PlaylistButton.Visibility = Visibility.Visible;
                }
                else
                {
                    PlaylistButton.Visibility = Visibility.Hidden;
                }
            });
            if (main.playlistManager.getPlaylistCount() > 0)
            {
                PlaylistCombo.ItemsSource = main.playlistManager.GetPlaylistComboBoxItems();
                PlaylistButton.Visibility = Visibility.Visible;
            }
            else
            {
                PlaylistButton.Visibility = Visibility.Hidden;
            }

            // Both buttons stay hidden until SelectionUpdate finds a selected entry.
            DownloadButton.Visibility = Visibility.Hidden;
            DeleteButton.Visibility = Visibility.Hidden;

            // When TransferChunk is cleared it hides itself, matching what TransferEnd does.
            TransferChunk.setClearCallback(() => { TransferChunk.Visibility = Visibility.Hidden; });
        }

        /// <summary>
        /// Shows a folder picker and returns the chosen folder, or null when the dialog is
        /// cancelled.
        /// </summary>
        private string getDownloadPath()
        {
            CommonOpenFileDialog folderPicker = new CommonOpenFileDialog();
            folderPicker.IsFolderPicker = true;
            if (folderPicker.ShowDialog() == CommonFileDialogResult.Ok)
            {
                return folderPicker.FileName;
            }
            return null;
        }

        /// <summary>
        /// Stops at the first selected entry. For example, with three entries and only the third
        /// selected, both buttons become visible. With no entries, or none selected, both are
        /// hidden.
        /// </summary>
        public void SelectionUpdate()
        {
            for (int i = 0; i < filesToDisplay.Count; i++)
            {
                if (filesToDisplay[i].selected)
                {
                    DownloadButton.Visibility = Visibility.Visible;
                    DeleteButton.Visibility = Visibility.Visible;
                    return;
                }
            }
            DownloadButton.Visibility = Visibility.Hidden;
            DeleteButton.Visibility = Visibility.Hidden;
        }

        public void DatasetChanged()
        {
            // Invoke runs the refresh on the UI thread, which owns TransferChunk, and blocks the
            // caller until it has finished.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                TransferChunk.updateTransfers();
            });
        }
        public void LoadFinished()
        {
            // Appends rather than replaces, so it depends on LoadStart having cleared the list
            // first. The append runs on the caller's thread, before the UI work is dispatched.
            filesToDisplay.AddRange(client.fileReceiver.currentDirectoryFiles);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                CurrentDirectory.Content = client.fileReceiver.currentDirectory;
                updateUI();
            });
        }
        public void LoadStart()
        {
            filesToDisplay.Clear();
        }
        public void TransferEnd()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                TransferChunk.Visibility = Visibility.Hidden;
                TransferChunk.TransferFinished();
                // Cleared inside the dispatched block, so the flag changes on the UI thread, the
                // same thread whose handlers read it.
                transfering = false;
            });
        }
        public void TransferStart()
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                transfering = true;
                // Uses the receiver's requestedTransfers with an empty prefix, together with the
                // filesFromDelphin value set by the request that started the transfer.
                TransferChunk.setTransfers(client.fileReceiver.requestedTransfers, "", client, filesFromDelphin);
            });
        }

        /// <summary>
        /// Discards and recreates every row. Each row gets this page and its FileInfo, and
        /// SelectionUpdate then restores the buttons from the selection flags that survive on the
        /// FileInfo objects.
        /// </summary>
        public void updateUI()
        {
            data.Children.Clear();
            fileControls.Clear();
            for (int i = 0; i < filesToDisplay.Count; i++)
            {
                FileInfoControl ic = new FileInfoControl(this, filesToDisplay[i]);
                fileControls.Add(ic);
                data.Children.Add(ic);
            }
            
            SelectionUpdate();
        }

        private void Back_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                client.fileReceiver.cdParent();
            }
        }
        private void Home_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                client.fileReceiver.cd("/");
            }
        }
        private void Music_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                client.fileReceiver.cd("/Music/");
            }
        }
        private void Downloads_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                client.fileReceiver.cd("/Download/");
            }
        }

        private void Tab_Drop(object sender, DragEventArgs e)
        {
            if (!transfering)
            {
                string[] data = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (data == null || data.Length == 0)
                {
                    return;
                }
                List<MibeBex.ClientSession.FileInfo> files = new List<MibeBex.ClientSession.FileInfo>();

                // The prefix comes from the first dropped item only. For C:\Music\Album\song.mp3
                // the last backslash is at index 14, so the prefix is C:\Music\Album. The
                // backslash test runs second, so its position wins when both separators appear.
                // With no separator, lastIndex stays 0 and the prefix is empty.
                int lastIndex = 0;
                if (data[0].Contains("/"))
                {
                    lastIndex = data[0].LastIndexOf("/");
                }
                if (data[0].Contains("\\"))
                {
                    lastIndex = data[0].LastIndexOf("\\");
                }
                string prefix = data[0].Substring(0, lastIndex);

                for (int i = 0; i < data.Length; i++)
                {
                    // Each dropped path is expanded by gatherFiles against the one shared prefix.
                    files.AddRange(MibeBex.ClientSession.FileInfo.gatherFiles(data[i], prefix));
                }

                // The drop only loads TransferChunk with the list and shows it. An empty result
                // hides the panel instead.
                filesToRequest = files;
                if (filesToRequest.Count > 0)
                {
                    filesFromDelphin = false;
                    TransferChunk.Visibility = Visibility.Visible;
                    TransferChunk.setTransfers(filesToRequest, prefix, client, filesFromDelphin);
                }
                else
                {
                    TransferChunk.Visibility = Visibility.Hidden;
                }
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                // Collects only the selected entries and makes no call when none is selected. The
                // listing is not rebuilt here.
                List<MibeBex.ClientSession.FileInfo> deleteFiles = new List<MibeBex.ClientSession.FileInfo>();
                for (int i = 0; i < filesToDisplay.Count; i++)
                {
                    if (filesToDisplay[i].selected)
                    {
                        deleteFiles.Add(filesToDisplay[i]);
                    }
                }
                if (deleteFiles.Count > 0)
                {
                    client.fileReceiver.deleteFiles(deleteFiles);
                }
            }
        }

        private void Download_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                // Reuses the shared list in place. The prefix stays empty because these entries
                // are already remote.
                filesToRequest.Clear();
                for (int i = 0; i < filesToDisplay.Count; i++)
                {
                    if (filesToDisplay[i].selected)
                    {
                        filesToRequest.Add(filesToDisplay[i]);
                    }
                }
                if (filesToRequest.Count > 0)
                {
                    filesFromDelphin = true;
                    TransferChunk.Visibility = Visibility.Visible;
                    TransferChunk.setTransfers(filesToRequest, "", client, filesFromDelphin);
                }
                else
                {
                    TransferChunk.Visibility = Visibility.Hidden;
                }
            }
        }

        private void Playlist_Click(object sender, RoutedEventArgs e)
        {
            if (!transfering)
            {
                // A SelectedIndex of -1 means no playlist is chosen, so the click does nothing.
                int playlist = PlaylistCombo.SelectedIndex;
                if (playlist != -1)
                {
                    Playlist p = main.playlistManager.GetComboBoxPlaylist(playlist);
                    string[] paths = new string[p.songsUnsorted.Count];
                    for(int i = 0; i < p.songsUnsorted.Count; i++)
                    {
                        // Joins parentPath and path directly, with no separator inserted between
                        // them.
                        paths[i] = p.songsUnsorted[i].parentPath + p.songsUnsorted[i].path;
                    }
                    if (paths.Length == 0)
                    {
                        TransferChunk.Visibility = Visibility.Hidden;
                        return;
                    }
                    List<MibeBex.ClientSession.FileInfo> requestFiles = new List<MibeBex.ClientSession.FileInfo>();
                    // The common start of all song paths, seeded with the first one. If that start
                    // is /m/ab (from /m/abc.mp3 and /m/abd.mp3), the next line cuts it back to /m.
                    // When no separator exists, Math.Max keeps the cut at 0 and the prefix becomes
                    // empty.
                    string prefix = MibeBex.ClientSession.Utils.CommonPrefix(paths[0], paths);
                    // Cut back to the common folder, as Tab_Drop's prefix is, so whole names go.
                    prefix = prefix.Substring(0, Math.Max(0, prefix.LastIndexOfAny(new[] { '/', '\\' })));
                    for(int j = 0; j < paths.Length; j++)
                    {
                        // Each song becomes a request entry built from its full path and the
                        // shared folder prefix.
                        requestFiles.Add(MibeBex.ClientSession.FileInfo.fromPath(paths[j], prefix));
                    }
                    filesToRequest = requestFiles;
                    if (filesToRequest.Count > 0)
                    {
                        filesFromDelphin = false;
                        TransferChunk.Visibility = Visibility.Visible;
                        TransferChunk.setTransfers(filesToRequest, prefix, client, filesFromDelphin);
                    }
                    else
                    {
                        TransferChunk.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the flag through each row control, then calls SelectionUpdate once to refresh the
        /// buttons.
        /// </summary>
        private void SelectAll_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!transfering)
            {
                for (int i = 0; i < fileControls.Count; i++)
                {
                    fileControls[i].setFileSelect(true);
                }
                SelectionUpdate();
            }
        }
        private void SelectNone_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!transfering)
            {
                for (int i = 0; i < fileControls.Count; i++)
                {
                    // Clears the flag through each row control. The SelectionUpdate that follows
                    // then hides Download and Delete.
                    fileControls[i].setFileSelect(false);
                }
                SelectionUpdate();
            }
        }
    }
}
