using System;
using System.Windows;
using System.Windows.Controls;
using TorraNix.MibeBex.ClientSession;

namespace TorraNix.Chunks
{
    /// <summary>
    /// Interaction logic for FavoritesChunk.xaml
    /// </summary>
    public partial class FavoritesChunk : UserControl
    {
        ClientService client;
        RoutedEventHandler fav0Click;
        RoutedEventHandler fav1Click;
        RoutedEventHandler fav2Click;
        RoutedEventHandler fav3Click;
        public FavoritesChunk(ClientService client)
        {
            InitializeComponent();
            this.client = client;
            // Controls may only be touched on the UI thread, so the refresh is queued on the
            // dispatcher instead of running inside the listener.
            client.RegisterOnDataUpdateListener(() => { Application.Current.Dispatcher.InvokeAsync(UpdateFavorites); });
        }

        public void UpdateFavorites()
        {
            if (client.appsReceiver.favorites != null)
            {
                // Assumes favorites holds at least four entries. A null slot leaves that button's
                // previous icon, label and handler as they were.
                AppInfo fav0 = client.appsReceiver.favorites[0];
                AppInfo fav1 = client.appsReceiver.favorites[1];
                AppInfo fav2 = client.appsReceiver.favorites[2];
                AppInfo fav3 = client.appsReceiver.favorites[3];
                if(fav0 != null)
                {
                    // Unhook the previous launcher before attaching the new one, so repeated
                    // updates don't stack launches on a single click.
                    fav0Button.Click -= fav0Click;
                    fav0Click = (sender, e) => { client.appsReceiver.Launch(fav0.i); };
                    fav0Button.Click += fav0Click;
                    fav0Icon.Source = fav0.getImage();
                    // Each space becomes a line break so multi-word names wrap inside a
                    // quarter-width grid cell.
                    fav0Label.Content = fav0.label.Replace(' ', '\n');
                }
                if (fav1 != null)
                {
                    fav1Button.Click -= fav1Click;
                    fav1Click = (sender, e) => { client.appsReceiver.Launch(fav1.i); };
                    fav1Button.Click += fav1Click;
                    fav1Icon.Source = fav1.getImage();
                    fav1Label.Content = fav1.label.Replace(' ', '\n');
                }
                if (fav2 != null)
                {
                    fav2Button.Click -= fav2Click;
                    fav2Click = (sender, e) => { client.appsReceiver.Launch(fav2.i); };
                    fav2Button.Click += fav2Click;
                    fav2Icon.Source = fav2.getImage();
                    fav2Label.Content = fav2.label.Replace(' ', '\n');
                }
                if (fav3 != null)
                {
                    fav3Button.Click -= fav3Click;
                    fav3Click = (sender, e) => { client.appsReceiver.Launch(fav3.i); };
                    fav3Button.Click += fav3Click;
                    fav3Icon.Source = fav3.getImage();
                    fav3Label.Content = fav3.label.Replace(' ', '\n');
                }
               

            }
        }
    }
}
