/*
 * Code-behind of the master BKU editor; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class MasterBKUEditorWindow : Window
    {
        public MasterBKUEditorWindow()
        {
            InitializeComponent();
        }
    }
}
