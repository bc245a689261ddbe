/*
 * Code-behind of the zone editor window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class ZoneEditorWindow : Window
    {
        public ZoneEditorWindow()
        {
            InitializeComponent();
        }
    }
}
