/*
 * Shows the apps held by the client session's apps receiver as a column of borderless buttons,
 * each with an icon and a label, and asks that receiver to launch the matching app when a button
 * is clicked. The constructor registers a data-update listener that queues UpdateAppsList on the
 * UI dispatcher, and each call rebuilds the whole list from the receiver's current appsList.
 */
using System.Windows;
using System.Windows.Controls;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.Chunks
{
    public partial class AppsChunk : UserControl
    {
        private ClientService client;
        /// <summary>
        /// Edge length of every icon, applied to both width and height.
        /// </summary>
        private int imageSize = 40;
        public AppsChunk(ClientService client)
        {
            InitializeComponent();
            this.client = client;

            // The listener may be called off the UI thread, and WPF elements can only be touched
            // on the dispatcher's thread, so the rebuild is queued there.
            client.RegisterOnDataUpdateListener(() =>
            {
                Application.Current.Dispatcher.InvokeAsync(UpdateAppsList);
            });
        }

        public void UpdateAppsList()
        {
            // Before any list has arrived, the buttons already shown stay as they are.
            if (this.client.appsReceiver.appsList != null)
            {
                // The panel is emptied first, so apps no longer in the list disappear and repeated
                // updates never add duplicate buttons.
                this.AppsList.Children.Clear();

                foreach (AppInfo appInfo in this.client.appsReceiver.appsList)
                {
                    if (appInfo != null)
                    {
                        Label label = new Label();
                        label.Content = appInfo.label;
                        label.VerticalAlignment = VerticalAlignment.Center;


                        Image image = new Image();
                        image.Height = imageSize;
                        image.Width = imageSize;
                        image.Source = appInfo.getImage();

                        StackPanel sp = new StackPanel();
                        sp.Orientation = Orientation.Horizontal;
                        sp.Children.Add(image);
                        sp.Children.Add(label);

                        Button button = new Button();
                        // With no border brush and no background the button looks like a plain row
                        // of icon and text.
                        button.BorderBrush = null;
                        button.Background = null;

                        button.HorizontalAlignment = HorizontalAlignment.Left;
                        button.Content = sp;
                        // A foreach variable is a fresh variable on each pass, so each handler
                        // captures its own appInfo and launches that entry.
                        button.Click += (object sender, RoutedEventArgs e) =>
                        {
                            this.client.appsReceiver.Launch(appInfo.i);
                        };
                        this.AppsList.Children.Add(button);
                    }
                }
            }
        }
    }
}
