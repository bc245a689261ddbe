/*
 * Code-behind of the KL editor window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class KLEditorWindow : Window
    {
        public KLEditorWindow()
        {
            InitializeComponent();
        }
    }
}
