/*
 * Code-behind of the area editor window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class AreaEditorWindow : Window
    {
        public AreaEditorWindow()
        {
            InitializeComponent();
        }
    }
}
