using System.Windows;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix
{
    /// <summary>
    /// Shown while files move between the PC and the phone. Cancel stops the transfer, which closes
    /// the window through the transfer's end.
    /// </summary>
    public partial class WaitWindow : Window
    {
        private ClientService client;

        public WaitWindow(ClientService client)
        {
            InitializeComponent();
            this.client = client;
        }

        public void setLabel(string text)
        {
            Message.Text = text;
        }

        public void updateProgress(int percent)
        {
            Progress.Value = percent;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            client.fileReceiver.CancelTransfer();
            if (IsVisible)
            {
                Close();
            }
        }
    }
}
