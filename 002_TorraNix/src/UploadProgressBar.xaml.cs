using System.Windows;

namespace TorraNix
{
    /// <summary>
    /// Shows how many of a fixed number of copies are done.
    /// </summary>
    public partial class UploadProgressBar : Window
    {
        private int total;
        private int current;

        public UploadProgressBar(int total, int start, string title, string text)
        {
            InitializeComponent();
            this.total = total;
            current = start;
            Title = title;
            Message.Text = text;
            Bar.Maximum = total;
            ShowProgress();
        }

        /// <summary>
        /// Counts one more item as done.
        /// </summary>
        public void UpdateCurrentProgress()
        {
            current++;
            Message.Text = "";
            ShowProgress();
        }

        private void ShowProgress()
        {
            Bar.Value = current;
            Count.Text = current + " of " + total;
        }
    }
}
