/*
 * Code-behind of the master deluge veil editor window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class MasterDelugeVeilEditorWindow : Window
    {
        public MasterDelugeVeilEditorWindow()
        {
            InitializeComponent();
        }
    }
}
