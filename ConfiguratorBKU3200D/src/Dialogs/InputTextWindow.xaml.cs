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
            // The box then shows what the view model holds; if that is not the text typed, the
            // text was rejected and the dialog stays open for the user to correct it.
            var binding = InputTextBox.GetBindingExpression(TextBox.TextProperty);
            var text = InputTextBox.Text;
            binding.UpdateSource();
            binding.UpdateTarget();
            if (InputTextBox.Text == text)
                DialogResult = true;
        }
    }
}
