/*
 * Startup window that drives the updater. Outside Program Files it first shows the installer
 * dialog, then asks the updater for the install state. It either launches the main executable or
 * shows itself and starts an update, with download progress routed onto its progress bar.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Windows;

namespace UpdateTest {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        Updater updater;
        public MainWindow() {
            InitializeComponent();
            updater = new Updater();

            if(!updater.isInstalled()) {
                System.Diagnostics.Trace.WriteLine("ZALTATRA: Not Installed. Moving to ProgramFiles");
                new Installer(() =>
                {
                    updater.MoveToProgramFiles();
                },false).ShowDialog();
            }
            // installed launches directly; updateable and gone both show the window and queue
            // Update. Update runs after the constructor returns, because InvokeAsync only
            // schedules it.
            switch(updater.CheckForUpdate()) {
                case InstallState.installed:
                    LaunchZALTATRA();
                    break;
                case InstallState.updateable:
                    this.Visibility = System.Windows.Visibility.Visible;
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        DownloadingLabel.Content = "Downloading Update...";

                        updater.Update(this);
                    });
                    break;
                case InstallState.gone:
                    this.Visibility = System.Windows.Visibility.Visible;
                    Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        DownloadingLabel.Content = "Downloading Update...";
                        updater.Update(this);
                    });
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Starts TorraNix.exe from the working directory, then polls every 10 ms until the new
        /// process responds before exiting this one.
        /// </summary>
        public void LaunchZALTATRA() {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                Process musicManager = new Process();
                musicManager.StartInfo.FileName = "TorraNix.exe";
                musicManager.Start();
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    while(!musicManager.Responding) {
                        System.Threading.Thread.Sleep(10);
                    }
                    Environment.Exit(0);
                });
            });
        }

        /// <summary>
        /// Raised by the WebClient in Downloader.DownloadReleaseZip; the percentage (0 to 100) is
        /// applied to the bar through the dispatcher.
        /// </summary>
        public void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                DownloadBar.Value = e.ProgressPercentage;
            });
        }
    }
}
