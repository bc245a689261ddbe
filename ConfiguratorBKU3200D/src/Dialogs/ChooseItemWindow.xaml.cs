/*
 * Dialog whose OK button sets DialogResult to true, which closes a window shown with ShowDialog.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Dialogs
{
    public partial class ChooseItemWindow : Window
    {
        public ChooseItemWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
