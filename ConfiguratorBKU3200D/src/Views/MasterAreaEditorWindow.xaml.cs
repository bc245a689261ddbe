/*
 * Code-behind of the master area editor; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class MasterAreaEditorWindow : Window
    {
        public MasterAreaEditorWindow()
        {
            InitializeComponent();
        }
    }
}
