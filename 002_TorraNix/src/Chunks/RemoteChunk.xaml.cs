using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using TorraNix.MibeBex;
using TorraNix.MibeBex.ClientSession;
using TorraNix.MibeBex.ClientSession.Screen;

namespace TorraNix.Chunks
{
    /// <summary>
    /// Interaction logic for RemoteChunk.xaml
    /// </summary>
    public partial class RemoteChunk : UserControl, SocketOnConnectionChanged
    {
        public ClientService client;

        bool started = false;

        bool remoteImageUpdateInitiated = false;
        /// <summary>
        /// Only one in twelve move events is forwarded. The counter is sent at 0, climbs to 11, and
        /// then resets to 0 on the next event.
        /// </summary>
        private int mouseMovementsToSkip = 10;
        bool moveStarted = false;

        bool mouseInsideRenderTarget = false;
        int mouseMovements = 0;
        Point lastMousePositionInsideRenderTarget;
        Point currentRenderTargetSize = new Point(0, 0);

        public RemoteChunk(ClientService client)
        {
            
            InitializeComponent();
            this.client = client;
            // Registration waits for Loaded because startVideo uses Window.GetWindow, which needs
            // the control to be inside a window.
            this.Loaded += (object sender, RoutedEventArgs args) =>
            {
                client.connectionManager.RegisterBroadcastReceiver(this);
                client.connectionManager.RegisterOnClose(onClose);
            };
        }

        public void startVideo()
        {
            // Frame and window hooks are attached only once across reconnects, while the
            // resolution is requested again on every start.
            if (!remoteImageUpdateInitiated)
            {
                CompositionTarget.Rendering += updateRemoteImage;
                Window.GetWindow(this).MouseMove += windowMouseMove;
                Window.GetWindow(this).PreviewKeyDown += renderTargetKeyDown;
                remoteImageUpdateInitiated = true;
            }

            //default image size here
            client.screenReceiver.SetResolution(320, 320);
            started = true;
        }

        private void updateImageSize()
        {
            double imageWidth = renderTarget.ActualWidth;
            // Height follows the control's aspect ratio at a fixed width of 320; a 400x500 control
            // gives 320x400. It applies only while no size has been set yet.
            double differenceScaleForHeight = renderTarget.ActualHeight / imageWidth;
            int newWidth = 320;
            int newHeight = (int)(320 * differenceScaleForHeight);

            Point newSize = new Point(newWidth, newHeight);
            if (currentRenderTargetSize.X == 0 && currentRenderTargetSize.Y == 0)
            {

                currentRenderTargetSize = newSize;
                client.screenReceiver.SetResolution(newWidth, newHeight);
            }
        }

        /// <summary>
        /// Runs every frame. Only 320x320 frames are shown, and imageUpdated stays set until such a
        /// frame arrives.
        /// </summary>
        private void updateRemoteImage(object sender, EventArgs e)
        {
            if (client.screenReceiver.imageUpdated)
            {
                if (client.screenReceiver.latestImage != null && client.screenReceiver.latestImage.Width == 320 && client.screenReceiver.latestImage.Height == 320)
                {
                    client.screenReceiver.imageUpdated = false;
                    renderTarget.Source = client.screenReceiver.latestImage;
                }
            }
        }

        private void renderTargetOnMouseDown(object sender, MouseButtonEventArgs e)
        {
            double imageWidth = ((Image)sender).ActualWidth;
            double imageHeight = ((Image)sender).ActualHeight;
            Point mousePos = e.GetPosition((Image)sender);
            // Maps control pixels to the 320x320 device space; Stretch="Fill" keeps this linear. A
            // click at (150,75) on a 300x150 image sends (160,160).
            client.screenReceiver.writeTouch((int)(mousePos.X / imageWidth * 320), (int)(mousePos.Y / imageHeight * 320), TouchType.down);
            moveStarted = true;
        }
        private void renderTargetOnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // An up is sent only after a down. A drag that left the image already got its up in
            // windowMouseMove.
            if (moveStarted)
            {
                moveStarted = false;
                double imageWidth = ((Image)sender).ActualWidth;
                double imageHeight = ((Image)sender).ActualHeight;
                Point mousePos = e.GetPosition((Image)sender);
                // Resetting the counter lets the next drag's first move through.
                mouseMovements = 0;
                client.screenReceiver.writeTouch((int)(mousePos.X / imageWidth * 320), (int)(mousePos.Y / imageHeight * 320), TouchType.up);
            }

        }
        private void renderTargetMouseMove(object sender, MouseEventArgs e)
        {
            if (moveStarted && mouseInsideRenderTarget)
            {
                double imageWidth = ((Image)sender).ActualWidth;
                double imageHeight = ((Image)sender).ActualHeight;
                Point mousePos = e.GetPosition((Image)sender);
                Point converted = new Point(mousePos.X / imageWidth * 320, mousePos.Y / imageHeight * 320);
                // Moves to the same spot and throttled events are dropped.
                if (converted != lastMousePositionInsideRenderTarget && mouseMovements == 0)
                {
                    lastMousePositionInsideRenderTarget = converted;
                    client.screenReceiver.writeTouch((int)converted.X, (int)converted.Y, TouchType.move);
                    // If the button was released without a mouse-up reaching the image, the touch
                    // is ended here so the device isn't left with a held touch.
                    if (e.LeftButton == MouseButtonState.Released)
                    {
                        moveStarted = false;
                        client.screenReceiver.writeTouch((int)(mousePos.X / imageWidth * 320), (int)(mousePos.Y / imageHeight * 320), TouchType.up);
                    }
                }

                if (mouseMovements > mouseMovementsToSkip)
                {
                    mouseMovements = 0;
                    return;
                }
                mouseMovements++;
            }
        }

        /// <summary>
        /// Watched at window level because the image stops getting moves once the pointer leaves
        /// it. The up uses the last in-bounds point, since the current one lies outside 0..320.
        /// </summary>
        private void windowMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(renderTarget);
            bool isInBounds = !(mousePos.X < 0 || mousePos.X > renderTarget.ActualWidth || mousePos.Y < 0 || mousePos.Y > renderTarget.ActualHeight);
            if (!isInBounds && mouseInsideRenderTarget && moveStarted)
            {
                
                client.screenReceiver.writeTouch((int)lastMousePositionInsideRenderTarget.X, (int)lastMousePositionInsideRenderTarget.Y, TouchType.up);
                moveStarted = false;
                mouseMovements = 0;
            }
            mouseInsideRenderTarget = isInBounds;
        }

        private void Button_Back(object sender, RoutedEventArgs e)
        {
            client.screenReceiver.pressBack();
        }

        private void Button_Home(object sender, RoutedEventArgs e)
        {
            client.screenReceiver.pressHome();
        }

        private void Button_Wake(object sender, RoutedEventArgs e)
        {
            client.screenReceiver.pressPower();
        }

        private void renderTargetMouseWheel(object sender, MouseWheelEventArgs e)
        {
            double imageWidth = renderTarget.ActualWidth;
            double imageHeight = renderTarget.ActualHeight;
            Point mousePos = e.GetPosition(renderTarget);
            Point converted = new Point(mousePos.X / imageWidth*320, mousePos.Y / imageHeight*320);

            // Positive delta scrolls up; a delta of zero counts as down.
            if(e.Delta > 0)
            {
                client.screenReceiver.pressScrollUp((int)converted.X, (int)converted.Y);

            }
            else
            {
                client.screenReceiver.pressScrollDown((int)converted.X, (int)converted.Y);
            }

        }

        /// <summary>
        /// Right click acts as Back.
        /// </summary>
        private void renderTargetMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            client.screenReceiver.pressBack();
        }

        private void renderTargetKeyDown(object sender, KeyEventArgs e)
        {
            
            // Every key is marked handled, so while hooked no key reaches other controls in this
            // window.
            switch (e.Key)
            {
                case Key.Back:
                    e.Handled = true;
                    client.screenReceiver.pressBackspace();
                    return;
                case Key.Enter:
                    e.Handled = true;
                    client.screenReceiver.pressEnter();
                    return;
                case Key.Tab:
                    e.Handled = true;
                    client.screenReceiver.pressTab();
                    return;
                default:
                    e.Handled = true;
                    client.screenReceiver.pressKey(e.Key);
                    return;
            }
            
        }


        /// <summary>
        /// Clearing started lets the next onConnect restart video, while the frame and window hooks
        /// stay attached.
        /// </summary>
        public void onDisconnect()
        {
            client.screenReceiver.stopVideo();
            started = false;
        }

        public void onConnect()
        {
            if(!started) startVideo();
        }

        private void onClose()
        {
        }
    }
}
