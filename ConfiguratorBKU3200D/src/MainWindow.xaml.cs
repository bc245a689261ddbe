/*
 * Code-behind for the main WPF window: it sets a new MainWindowViewModel as the DataContext, keeps
 * the configuration image size setting in step with the primary screen, and handles toolbar and
 * menu clicks by selecting tabs. Closing is always cancelled here, and after settings are saved it
 * is handed to the view model.
 */
using ConfiguratorBKU3200D.Properties;
using ConfiguratorBKU3200D.ViewModels;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ConfiguratorBKU3200D
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContext = new MainWindowViewModel();
            UpdateDisplaySettings();
            // Recomputes the image size whenever the screen resolution or layout changes.
            SystemEvents.DisplaySettingsChanged += (o, e) => UpdateDisplaySettings();
        }

        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            // Cancel must be set before the first await, because the window reads it when this
            // async void handler returns at that point.
            e.Cancel = true;
            Settings.Default.Save();
            await (DataContext as MainWindowViewModel)
                .CloseWindowAsync(e);
        }

        private void UpdateDisplaySettings()
        {
            // Takes 4 percent of each screen side and keeps the smaller one, e.g. 1920x1080 gives
            // 76.8 and 43.2, so 43.2.
            double Wsize = SystemParameters.PrimaryScreenWidth / 100 * 4,
                  Hsize = SystemParameters.PrimaryScreenHeight / 100 * 4;
            Settings.Default.ConfigurationImageSize = Math.Min(Wsize, Hsize);
        }

        private void ToolBar_Loaded(object sender, RoutedEventArgs e)
        {
            ToolBar toolBar = sender as ToolBar;
            // If the template has no part named OverflowGrid, nothing is changed.
            if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
            {
                overflowGrid.Visibility = Visibility.Collapsed;
            }
        }

        private void ShowConfigationLoaderTab(object sender, RoutedEventArgs e)
        {
            // Relies on each tab item's TabIndex matching its position in MainTabControl.
            MainTabControl.SelectedIndex = ConfigurationLoaderTabItem.TabIndex;
        }
        private void ShowReaderLoderXMLTab(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = ReaderLoderXMLTabItem.TabIndex;
        }
        private void ShowFirmwareLoaderTab(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = FirmwareLoaderTabItem.TabIndex;
        }
        private void ShowEventsTab(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = EventsTabItem.TabIndex;
        }

        /// <summary>
        /// Exit goes through Window_Closing, which asks to save.
        /// </summary>
        private void CloseWindow(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Setting the placement target first makes the menu open next to the clicked button.
        /// </summary>
        private void ShowSenderContextMenu(object sender, RoutedEventArgs e)
        {
            (sender as Button).ContextMenu.PlacementTarget = sender as UIElement;
            (sender as Button).ContextMenu.IsOpen = true;
        }

        private void ShowDeviceTab(object sender, RoutedEventArgs e)
        {
            // Both tab controls are set so the builder sub-tab is shown even when another main tab
            // was open.
            MainTabControl.SelectedIndex = BuilderTabItem.TabIndex;
            BuilderTabControl.SelectedIndex = DeviceTabItem.TabIndex;
        }

        private void ShowLocationTab(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = BuilderTabItem.TabIndex;
            BuilderTabControl.SelectedIndex = LocationTabItem.TabIndex;
        }

        private void ShowStartupTab(object sender, RoutedEventArgs e)
        {
            MainTabControl.SelectedIndex = BuilderTabItem.TabIndex;
            BuilderTabControl.SelectedIndex = StartupTabItem.TabIndex;
        }
    }
}
