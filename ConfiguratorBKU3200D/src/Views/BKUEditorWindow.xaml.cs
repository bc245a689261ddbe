/*
 * Code-behind of the BKU editor window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class BKUEditorWindow : Window
    {
        public BKUEditorWindow()
        {
            InitializeComponent();
        }
    }
}
