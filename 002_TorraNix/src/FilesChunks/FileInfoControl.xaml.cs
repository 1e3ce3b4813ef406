using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using TorraNix.Chunks;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.FilesChunks
{
    /// <summary>
    /// Interaction logic for Fileinfocontrol.xaml
    /// </summary>
    public partial class FileInfoControl : UserControl
    {
        Files files;
        FileInfo file;
        public FileInfoControl(Files files, FileInfo file)
        {
            this.files = files;
            this.file = file;
            InitializeComponent();
            if (file.isDirectory)
            {
                // Pack URIs load from the application's resources; a missing resource fails at
                // load time.
                icon.Source = new BitmapImage(new Uri("pack://application:,,,/FilesChunks/Remote/folder.png", UriKind.Absolute));
            }
            else
            {
                icon.Source = new BitmapImage(new Uri("pack://application:,,,/FilesChunks/Remote/file.png", UriKind.Absolute));
            }

            // The path is relative to the directory current at creation and does not change
            // afterwards.
            path.Content = file.relativePath(files.client.fileReceiver.currentDirectory);
            length.Content = file.getSizeString();
            lastModified.Content = file.getDateString();
            // A transparent brush, unlike a null background, keeps the whole row hit-testable, so
            // clicks on empty space register.
            FileGrid.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

        }

        /// <summary>
        /// Changes the background only when the state actually flips. Unlike a click, it does not
        /// call SelectionUpdate.
        /// </summary>
        public void setFileSelect(bool select)
        {
            if (select)
            {
                if (!file.selected)
                {
                    file.selected = true;
                    FileGrid.Background = new SolidColorBrush(Color.FromArgb(255, 64, 64, 64));
                }
            }
            else
            {
                if (file.selected)
                {
                    file.selected = false;
                    FileGrid.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                }
            }
        }

        /// <summary>
        /// The first press of a double-click has already toggled selection before the second press
        /// calls cd.
        /// </summary>
        private void Grid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                files.client.fileReceiver.cd(file);
                return;
            }
            else
            {
                //single tap
                if (file.selected)
                {
                    file.selected = false;
                    FileGrid.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                }
                else
                {
                    file.selected = true;
                    FileGrid.Background = new SolidColorBrush(Color.FromArgb(255, 64, 64, 64));
                }
                // The parent is notified after every single-press toggle.
                files.SelectionUpdate();
            }

            
        }
    }
}
