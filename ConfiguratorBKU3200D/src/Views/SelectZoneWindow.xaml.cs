using System.Windows;
using System.Windows.Controls;

namespace ConfiguratorBKU3200D.Views
{
    public partial class SelectZoneWindow : Window
    {
        public SelectZoneWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The typed number reaches the view model only when the text box loses focus, which
            // Enter does not do, so it is pushed before the caller reads it.
            InputTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            DialogResult = true;
        }
    }
}
