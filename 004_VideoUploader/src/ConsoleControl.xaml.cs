/*
 * Shows a newest-first log list and a clickable header strip; Log can be called from any thread
 * because it marshals onto the control's dispatcher, and clicks on the strip are passed to
 * subscribers of ClickHandler.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoUploader
{
    /// <summary>
    /// Interaction logic for ConsoleControl.xaml
    /// </summary>
    public partial class ConsoleControl : UserControl
    {

        public delegate void DlgOnClickHandler();

        public event DlgOnClickHandler ClickHandler;

        public ConsoleControl()
        {
            InitializeComponent();
            // Starts the list empty, dropping any items declared in the XAML.
            LogBox.Items.Clear();
        }

        public void Log(string message)
        {
            Dispatcher.Invoke(() =>
            {
                // Any message containing "---" becomes an empty separator item appended at the
                // end, and it is neither timestamped nor written to the logger.
                if (message.Contains("---"))
                {
                    LogBox.Items.Add(new ListBoxItem { Background = Brushes.Transparent });
                    return;
                }
                LoggerLib.LoggerCorewrap._Log("{0}", message);
                message = "[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] " + message;
                // Inserting at index 0 keeps the newest entry on top; each message that pushes the
                // count past 1000 removes one item from the end, the oldest side.
                LogBox.Items.Insert(0, new ListBoxItem { Content = message, Background = Brushes.Transparent });
                if (LogBox.Items.Count > 1000)
                {
                    LogBox.Items.RemoveAt(LogBox.Items.Count - 1);
                }
            });
        }

        private void ConsoleHandlerGrid_OnMouseEnter(object sender, MouseEventArgs e)
        {
            ConsoleHandlerGrid.Background = new SolidColorBrush(Color.FromRgb(64, 64, 64));
        }

        private void ConsoleHandlerGrid_OnMouseLeave(object sender, MouseEventArgs e)
        {
            ConsoleHandlerGrid.Background = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        }

        private void ConsoleHandlerGrid_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Raises ClickHandler with no arguments; nothing happens when no one has subscribed.
            ClickHandler?.Invoke();
        }
    }
}
