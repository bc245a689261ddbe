/*
 * Code-behind of the deluge veil editor; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class DelugeVeilEditorWindow : Window
    {
        public DelugeVeilEditorWindow()
        {
            InitializeComponent();
        }
    }
}
