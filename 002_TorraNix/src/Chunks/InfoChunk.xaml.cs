using System.Windows;
using System.Windows.Controls;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.Chunks
{
    /// <summary>
    /// Interaction logic for InfoChunk.xaml
    /// </summary>
    public partial class InfoChunk : UserControl
    {
        ClientService client;
        public InfoChunk(ClientService client)
        {
            this.client = client;
            InitializeComponent();
            // Queued on the dispatcher because the labels must be set on the UI thread.
            client.RegisterOnDataUpdateListener(() => { Application.Current.Dispatcher.InvokeAsync(UpdateInfo); });
        }

        public void UpdateInfo()
        {
            battery_label.Content = client.batteryReceiver.isCharging ? "Battery Charging: " : "Battery Remaining: ";
            battery_data.Content = (client.batteryReceiver.level.ToString() + "%");
            // Raw values with no unit conversion; available 12 and total 64 display as "12/64".
            storage_data.Content = client.storageReceiver.available+"/"+client.storageReceiver.total;
        }
    }
}
