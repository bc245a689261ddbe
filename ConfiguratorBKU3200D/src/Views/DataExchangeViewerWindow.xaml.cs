/*
 * Code-behind of the data exchange viewer; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class DataExchangeViewerWindow : Window
    {
        public DataExchangeViewerWindow()
        {
            InitializeComponent();
        }
    }
}
