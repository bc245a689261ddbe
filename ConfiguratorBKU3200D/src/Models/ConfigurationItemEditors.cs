/*
 * Opens modal editor windows for parts of a configuration: master areas, master deluge veils,
 * BKUs, master BKUs, KLs, sensors, areas, zones, deluge veils and configuration settings. Each
 * Open method does nothing when Configuration is null. Otherwise it creates a view model that
 * receives the configuration and the item being edited, and shows the matching window centred over
 * the application's main window. Overloads that take an address or a number look the item up
 * through the configuration and hand it to the object-based overload. Most editors reset the view
 * model's configuration to null once the dialog closes.
 */
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.ViewModels;
using ConfiguratorBKU3200D.Views;
using System.Windows;

namespace ConfiguratorBKU3200D.Models
{
    internal class ConfigurationItemEditors
    {
        public IConfiguration Configuration { get; set; }
        /// <summary>
        /// Modal pattern shared by the editors: ShowDialog blocks until the window closes, so the
        /// code after it runs only once editing has ended.
        /// </summary>
        public void OpenMasterAreaEditor()
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new MasterAreaEditorViewModel { Configuration = Configuration };
            var view = new MasterAreaEditorWindow
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.ShowDialog();
            // Clearing the view model's configuration after the dialog closes means the view model
            // holds no reference to it afterwards.
            vm.Configuration = null;
        }
        public void OpenMasterDelugeVeilEditor()
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new MasterDelugeVeilEditorViewModel { Configuration = Configuration };
            var view = new MasterDelugeVeilEditorWindow
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        /// <summary>
        /// SourceBKU tells the view model which BKU to edit; the shared configuration is passed
        /// alongside it.
        /// </summary>
        public void OpenBKUEditor(IBKU bku)
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new BKUEditorViewModel
            {
                Configuration = Configuration,
                SourceBKU = bku
            };
            var view = new BKUEditorWindow
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        public void OpenMasterBKUEditor()
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new MasterBKUEditorViewModel
            {
                Configuration = Configuration,
            };
            var view = new MasterBKUEditorWindow()
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        /// <summary>
        /// The lookup goes through Configuration.GetBKU, so what happens for an unknown address is
        /// decided by that method, not here.
        /// </summary>
        public void OpenBKUEditor(DeviceAddress address)
        {
            if (Configuration == null)
            {
                return;
            }
            var bku = Configuration.GetBKU(address);
            OpenBKUEditor(bku);
        }
        /// <summary>
        /// This view model receives the configuration through its Conf property, and no reset
        /// follows the dialog.
        /// </summary>
        public void OpenKLEditor(IKL kl)
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new KLEditorViewModel
            {
                Conf = Configuration,
                SourceKL = kl
            };
            var view = new KLEditorWindow
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.ShowDialog();
        }
        public void OpenKLEditor(DeviceAddress address)
        {
            if (Configuration == null)
            {
                return;
            }
            var kl = Configuration.GetKL(address);
            OpenKLEditor(kl);
        }
        public void OpenSensorEditor(ISensor sensor)
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new SensorEditorViewModel
            {
                Configuration = Configuration,
                SourceSensor = sensor
            };
            var view = new SensorEditorWindow
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        public void OpenSensorEditor(DeviceAddress address)
        {
            if (Configuration == null)
            {
                return;
            }
            var sensor = Configuration.GetSensor(address);
            OpenSensorEditor(sensor);
        }
        /// <summary>
        /// The area to edit is passed as SourceArea together with the configuration.
        /// </summary>
        public void OpenAreaEditor(IArea area)
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new AreaEditorViewModel
            {
                Configuration = Configuration,
                SourceArea = area
            };
            var view = new AreaEditorWindow()
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        /// <summary>
        /// The lookup by number goes through Configuration.GetArea before delegating to the
        /// object-based overload.
        /// </summary>
        public void OpenAreaEditor(int areaNumber)
        {
            if (Configuration == null)
            {
                return;
            }
            var area = Configuration.GetArea(areaNumber);
            OpenAreaEditor(area);
        }
        /// <summary>
        /// The zone to edit is passed as SourceZone together with the configuration.
        /// </summary>
        public void OpenZoneEditor(IZone zone)
        {
            if (Configuration == null)
            {
                return;    
            }
            var vm = new ZoneEditorViewModel
            {
                Configuration = Configuration,
                SourceZone = zone
            };
            var view = new ZoneEditorWindow()
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        /// <summary>
        /// Resolves the zone through Configuration.GetZone and then reuses the object-based
        /// overload.
        /// </summary>
        public void OpenZoneEditor(int zoneNumber)
        {
            if (Configuration == null)
            {
                return;
            }
            var zone = Configuration.GetZone(zoneNumber);
            OpenZoneEditor(zone);
        }
        /// <summary>
        /// The deluge veil to edit is passed as SourceDelugeVeil together with the configuration.
        /// </summary>
        public void OpenDelugeVeilEditor(IDelugeVeil delugeVeil)
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new DelugeVeilEditorViewModel
            {
                Configuration = Configuration,
                SourceDelugeVeil = delugeVeil
            };
            var view = new DelugeVeilEditorWindow
            {
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            view.ShowDialog();
            vm.Configuration = null;
        }
        /// <summary>
        /// Resolves the deluge veil through Configuration.GetDelugeVeil and then reuses the
        /// object-based overload.
        /// </summary>
        public void OpenDelugeVeilEditor(int delugeVeilNumber)
        {
            if (Configuration == null)
            {
                return;
            }
            var delugeVeil = Configuration.GetDelugeVeil(delugeVeilNumber);
            OpenDelugeVeilEditor(delugeVeil);
        }
        /// <summary>
        /// The dialog view model starts from the configuration's current Setting and Info.
        /// </summary>
        public void OpenConfigurationSettingEditor()
        {
            if (Configuration == null)
            {
                return;
            }
            var vm = new ConfigurationSettingDialogViewModel("Информация о конфигурации", Configuration.Setting, Configuration.Info);
            var view = new ConfigurationSettingWindow() 
            { 
                DataContext = vm,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Changes are written back only when the dialog returns true. Cancelling or closing
            // it, which gives false or null, leaves the configuration untouched.
            if (view.ShowDialog() == true)
            {
                Configuration.SetDescription(vm.Description);
                Configuration.SetName(vm.Name);
                // The explicit byte cast keeps only the low eight bits of a larger value, so 300
                // would be stored as 44.
                Configuration.SetDeviceAddress((byte)vm.DeviceAddress);
            }
        }
    }
}
