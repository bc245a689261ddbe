/*
 * A modal message box that shows text with one to three buttons and returns which one was pressed.
 * Static Show builds the window, relabels or hides buttons for the requested MessageBoxButton
 * mode, blocks on ShowDialog, then returns Result. The click handlers set Result according to the
 * stored Buttons mode and close the window, which ends the wait in Show.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Dialogs
{
    public partial class MessageBoxWindow : Window
    {
        /// <summary>
        /// YesButton_Click reads this to choose between OK and Yes, so it must be set before the
        /// dialog is shown, as Show does in its initializer.
        /// </summary>
        public MessageBoxButton Buttons { get; set; }
        public MessageBoxResult Result { get; set; }

        public MessageBoxWindow()
        {
            InitializeComponent();
            // The dialog is owned by and centred on the main window only while that window is
            // visible; otherwise it opens at the default location.
            if (Application.Current.MainWindow.IsVisible)
            {
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
        }

        /// <summary>
        /// Blocks until the dialog closes. The result stays MessageBoxResult.None if the window is
        /// closed by the title bar rather than a button, except for YesNo, where that means No.
        /// </summary>
        public new static MessageBoxResult Show(string title, string text, MessageBoxButton buttons = MessageBoxButton.OK)
        {
            var messageBox = new MessageBoxWindow { Title = title, Buttons = buttons };
            messageBox.Text.Text = text;
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    // In OK mode YesButton is the only button and serves to close the dialog.
                    messageBox.YesButton.Content = "Закрыть";
                    messageBox.NoButton.Visibility = Visibility.Collapsed;
                    messageBox.CancelButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                    // OKCancel reuses YesButton as the OK button, leaving the Yes and Cancel
                    // buttons visible.
                    messageBox.YesButton.Content = "Да";
                    messageBox.NoButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.YesNo:
                    messageBox.YesButton.Content = "Да";
                    messageBox.CancelButton.Visibility = Visibility.Collapsed;
                    messageBox.Result = MessageBoxResult.No;
                    break;
                case MessageBoxButton.YesNoCancel:
                    messageBox.YesButton.Content = "Да";
                    // All three buttons stay visible.
                    break;
            }
            messageBox.ShowDialog();
            return messageBox.Result;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // For example, in OKCancel mode this click yields OK, while in YesNo mode the same
            // button yields Yes.
            switch (Buttons)
            {
                case MessageBoxButton.OK:
                case MessageBoxButton.OKCancel:
                    Result = MessageBoxResult.OK;
                    break;
                case MessageBoxButton.YesNoCancel:
                case MessageBoxButton.YesNo:
                    Result = MessageBoxResult.Yes;
                    break;
            }
            Close();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.No;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Cancel;
            Close();
        }
    }
}
