using System.Windows;
using System.Windows.Controls;

namespace ConfiguratorBKU3200D.Dialogs
{
    public partial class InputTextWindow : Window
    {
        public InputTextWindow()
        {
            InitializeComponent();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The view model checks the text in its setter, which the text box calls only on losing
            // focus; Enter does not move the focus, so the text is pushed before the caller reads it.
            InputTextBox.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            DialogResult = true;
        }
    }
}
