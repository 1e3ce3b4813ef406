/*
 * Shows one transfer as an icon, a file name and a size, redrawn by update from the FileInfo given
 * at construction.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.FilesChunks
{
    /// <summary>
    /// Interaction logic for FileTransferControl.xaml
    /// </summary>
    public partial class FileTransferControl : UserControl
    {
        private TorraNix.MibeBex.ClientSession.FileInfo file;
        public FileTransferControl(TorraNix.MibeBex.ClientSession.FileInfo file)
        {
            this.file = file;
            InitializeComponent();
        }

        public void update()
        {
            if (file.isTransferred)
            {
                this.icon.Source = new BitmapImage(new Uri("pack://application:,,,/FilesChunks/Remote/transfer_finished.png"));
            }
            else
            {
                this.icon.Source = new BitmapImage(new Uri("pack://application:,,,/FilesChunks/Remote/transfer_waiting.png"));
            }
            // Keeps the text after the last slash, so a/b/c.txt shows c.txt; with no slash,
            // LastIndexOf returns -1 and the whole path is shown.
            this.filename.Content = file.pathFromRoot.Substring(file.pathFromRoot.LastIndexOf('/') + 1);
            this.size.Content = file.getSizeString();
        }
    }
}
