/*
 * Code-behind of the configuration settings window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class ConfigurationSettingWindow : Window
    {
        public ConfigurationSettingWindow()
        {
            InitializeComponent();
        }
    }
}
