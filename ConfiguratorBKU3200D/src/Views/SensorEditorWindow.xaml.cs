/*
 * Code-behind of the sensor editor window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class SensorEditorWindow : Window
    {
        public SensorEditorWindow()
        {
            InitializeComponent();
        }
    }
}
