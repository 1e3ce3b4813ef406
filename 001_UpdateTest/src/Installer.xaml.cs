/*
 * Confirmation window for installing: Yes runs the supplied callback and closes, No waits briefly
 * and exits the process.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace UpdateTest {
    /// <summary>
    /// Interaction logic for Installer.xaml
    /// </summary>
    public partial class Installer : Window {
        private Action callback;
        public Installer(Action callback, bool isUpdate) {
            InitializeComponent();

            this.callback = callback;

        }

        private void Yes_Click(object sender, RoutedEventArgs e) {
            callback();
            Close();
        }

        private void No_Click(object sender, RoutedEventArgs e) {
            Application.Current.Dispatcher.Invoke(() =>
             {
                 System.Threading.Thread.Sleep(100);
                 Environment.Exit(0);
             });
        }

        /// <summary>
        /// Closing the window by any route, including the Close in Yes_Click after the callback,
        /// ends the whole process with exit code 0.
        /// </summary>
        protected override void OnClosed(EventArgs e) {
            base.OnClosed(e);
            Environment.Exit(0);
        }
    }
}
