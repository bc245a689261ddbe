/*
 * Shows the About dialog, taking the program name from application settings and the version from
 * the running assembly.
 */
using ConfiguratorBKU3200D.Properties;
using System.Reflection;
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            ProgramNameText.Text = Settings.Default.ProgramName;
            VersionText.Text = $"Версия {Assembly.GetExecutingAssembly().GetName().Version}";
        }
    }
}
