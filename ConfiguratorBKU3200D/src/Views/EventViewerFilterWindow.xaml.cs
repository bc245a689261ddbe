/*
 * Code-behind of the event filter window; it only loads its XAML.
 */
using System.Windows;

namespace ConfiguratorBKU3200D.Views
{
    public partial class EventViewerFilterWindow : Window
    {
        public EventViewerFilterWindow()
        {
            InitializeComponent();
        }
    }
}
