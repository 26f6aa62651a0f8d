/*
 * User control that shows an upload's title line, info line and progress bar, all refreshed
 * together through one call to Set.
 */
using MahApps.Metro.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VideoUploader.Controls
{
    /// <summary>
    /// Interaction logic for UploadProgressControl.xaml
    /// </summary>
    public partial class UploadProgressControl : System.Windows.Controls.UserControl
    {
        public UploadProgressControl()
        {
            InitializeComponent();
        }
        public void Set (string title, string info, int progress)
        {
            TextTitleLine.Text = title;
            TextInfoLine.Text = info;

            // A negative progress hides the bar but keeps its layout space, since Hidden rather
            // than Collapsed is used; zero or more shows the bar with that value.
            if (progress < 0)
                ProgressInfo.Visibility = Visibility.Hidden;
            else
            {
                ProgressInfo.Visibility = Visibility.Visible;
                ProgressInfo.Value = progress;
            }
        }
    }
}
