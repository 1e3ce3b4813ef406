/*
 * Lets the user review a batch of files, pick a download folder and start a transfer through the
 * client's fileReceiver in a direction chosen by fromDelphin. A host calls setTransfers first,
 * then start_click starts the transfer, a Stopwatch and a modal WaitWindow. While that window is
 * open, updateTransfers refreshes progress and ETA from each file's isTransferred flag, and
 * TransferFinished closes the window. The chosen folder is saved under the setting key writeLoc.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TorraNix.MibeBex.ClientSession;
using TorraNix.Utils;

namespace TorraNix.FilesChunks
{
    /// <summary>
    /// Interaction logic for FileTransferChunk.xaml
    /// </summary>
    public partial class FileTransferChunk : UserControl
    {
        /// <summary>
        /// Same list object the caller passed to setTransfers; clear_click and TransferFinished
        /// empty it in place, so the caller sees the change.
        /// </summary>
        private List<TorraNix.MibeBex.ClientSession.FileInfo> files;
        private ClientService client;
        private string prefix;
        /// <summary>
        /// Set by start_click; switches the status text from waiting to remaining.
        /// </summary>
        private bool transferStarted;
        private Action onClear;

        /// <summary>
        /// True means download into destinationFolder, false means upload under prefix; set by
        /// setTransfers.
        /// </summary>
        private bool fromDelphin;
        private string destinationFolder;

        /// <summary>
        /// Created in start_click; updateTransfers reads its elapsed time, so updateTransfers must
        /// not run before a transfer has started.
        /// </summary>
        private Stopwatch timer;

        public FileTransferChunk()
        {
            InitializeComponent();
            // Falls back to the downloads path when writeLoc has not been saved yet.
            destinationFolder = Settings.readString("writeLoc", MibeBex.ClientSession.Utils.GetDownloadsPath());
            location.Content = destinationFolder;
        }
        public void setClearCallback(Action onClear)
        {
            this.onClear = onClear;
        }
        public void setTransfers(List<TorraNix.MibeBex.ClientSession.FileInfo> files, string prefix, ClientService client, bool fromDelphin)
        {
            this.files = files;
            this.client = client;
            this.fromDelphin = fromDelphin;
            this.prefix = prefix;
            transfers.Children.Clear();
            // One label per file, in list order; updateTransfers relies on label i belonging to
            // files[i].
            for (int i = 0; i < files.Count; i++)
            {
                Label l = new Label();
                l.Content = files[i].getFileName();
                transfers.Children.Add(l);
            }
            // The folder controls are shown only for downloads, since uploads use prefix instead
            // of destinationFolder.
            if (fromDelphin)
            {
                start.Content = "Start Download";
                locationButton.Visibility = Visibility.Visible;
                location.Visibility = Visibility.Visible;
            }
            else
            {
                start.Content = "Start Upload";
                locationButton.Visibility = Visibility.Collapsed;
                location.Visibility = Visibility.Collapsed;
            }
            status_text.Content = files.Count.ToString() + " transfers " + (transferStarted ? "remaining" : "waiting");
        }
        public void TransferFinished()
        {
            // Empties the list passed to setTransfers, then closes the modal wait window so that
            // ShowDialog in start_click returns.
            files.Clear();
            waitWindow.Close();
        }
        private WaitWindow waitWindow;
        public void updateTransfers()
        {
            if (client != null && files != null && files.Count > 0)
            {
                int remaining = 0;
                int finished = 0;
                long finishedSizes = 0;
                long remainingSizes = 0;
                TimeSpan span = timer.Elapsed;
                for (int i = 0; i < files.Count; i++)
                {
                    // A file without a matching label is skipped and counts as neither finished
                    // nor remaining.
                    if (transfers.Children.Count > i)
                    {
                        if (files[i].isTransferred)
                        {
                            Label l = (Label)transfers.Children[i];
                            finishedSizes += files[i].length;
                            l.Visibility = Visibility.Collapsed;
                            finished++;
                        }
                        else
                        {
                            remaining++;
                            remainingSizes += files[i].length;
                        }
                    }
                }
                // Progress is by file count, not bytes: 3 of 4 finished gives 75.
                waitWindow.updateProgress((int)(((double)finished / files.Count) * 100));
                // Speed needs at least one finished file; with none, finishedSizes is zero and the
                // estimate would divide by zero speed.
                if (finished > 0)
                {
                    // Example: 20,000,000 bytes finished in 4 s gives 5,000,000 bytes per second,
                    // so 30,000,000 remaining bytes take 6 s.
                    double speed = finishedSizes / span.TotalSeconds;
                    double secondsRemaining = remainingSizes / speed;
                    
                    // Whole minutes plus leftover seconds: 150 s shows as 2:30, and 6 s shows as
                    // 00:6.
                    int minRemaining = (int)TimeSpan.FromSeconds(secondsRemaining).TotalMinutes;
                    int secRemaining = TimeSpan.FromSeconds(secondsRemaining).Seconds;
                    String eta = (minRemaining <= 0 ? "00" : minRemaining.ToString()) + ":" + (secRemaining <= 0 ? "00" : secRemaining.ToString());
                    waitWindow.setLabel("Please wait while " + remaining.ToString() + " files are transfered.\n" +
                       "Estimated Time Remaining: " + eta);
                }
                else
                {
                    waitWindow.setLabel("Please wait while " + remaining.ToString() + " files are transfered.");
                }
                status_text.Content = remaining.ToString() + " transfers " + (transferStarted ? "remaining" : "waiting");
            }
        }
        private void location_click(object sender, RoutedEventArgs e)
        {
            CommonOpenFileDialog dialog = new CommonOpenFileDialog();
            dialog.InitialDirectory = destinationFolder;
            dialog.IsFolderPicker = true;
            // Only a confirmed pick changes and saves the folder; cancelling keeps the old one.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                destinationFolder = dialog.FileName;
                location.Content = destinationFolder;
                Settings.write("writeLoc", destinationFolder);
            }
        }
        private void start_click(object sender, RoutedEventArgs e)
        {
            if (client != null && files != null && files.Count > 0)
            {
                if (fromDelphin)
                {
                    client.fileReceiver.InitTransferDelphinToDevice(files, destinationFolder);
                    transferStarted = true;
                }
                else
                {
                    // Backslashes in the prefix become forward slashes, so a\b is sent as a/b.
                    client.fileReceiver.InitTransferDeviceToDelphin(files, prefix.Replace('\\','/'));
                    transferStarted = true;
                }
                timer = new Stopwatch();
                timer.Start();
                waitWindow = new WaitWindow(client);
                waitWindow.setLabel("Please wait while " + files.Count.ToString() + " files are transfered.");
                // Blocks here until TransferFinished closes the window.
                waitWindow.ShowDialog();
            }
        }
        private void clear_click(object sender, RoutedEventArgs e)
        {
            // Empties the caller's list and the labels, then notifies the host through the
            // optional onClear callback.
            files.Clear();
            transfers.Children.Clear();
            if (onClear != null)
            {
                onClear();
            }
        }
    }
}
