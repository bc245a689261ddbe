/*
 * Drives the startup-binding editor, which controls which sensors a chosen initiator sensor
 * launches. It mirrors the current IConfiguration into three lists: all sensors for ticking, the
 * sensors bound to the chosen initiator (EditableSensor), and the initiators with the sensors they
 * launch. The lists follow the configuration's add, remove, attach and detach events. Replacing
 * Configuration, either directly or when SyncContext reports a new one, clears the lists and
 * replays the existing sensors and bindings through the same handlers. The commands only call the
 * configuration, so the lists change only through those event handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Data;
using System.Windows.Input;

using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;

using Microsoft.Win32;

namespace ConfiguratorBKU3200D.ViewModels
{
    internal class StartupViewModel :
        NotifyPropertyChanged
    {
        private const string SELECT_INITIATOR_SENSOR = "Выбор инициатора";
        private const string SELECT_SLAVE_SENSOR = "Выбор запускаемых";

        /// <summary>
        /// While an initiator is being edited, this returns the label for choosing the sensors to
        /// launch; otherwise it returns the label for choosing the initiator. The EditableSensor
        /// setter raises the change for this property.
        /// </summary>
        public String NameActionType { get { if (EditableSensor != null) { return SELECT_SLAVE_SENSOR; } else return SELECT_INITIATOR_SENSOR; } }

        #region Data

        protected SyncBuilderContext syncContext;

        /// <summary>
        /// Moves the subscription from the old context to the new one. Assigning a context does not
        /// copy its current Configuration; only a later "Configuration" change reported by the
        /// context reaches this view model.
        /// </summary>
        public SyncBuilderContext SyncContext
        {
            get
            {
                return syncContext;
            }
            set
            {
                if(syncContext != null)
                {
                    syncContext.PropertyChanged -= SyncContext_PropertyChanged;
                }

                syncContext = value;

                if (syncContext != null)
                {
                    syncContext.PropertyChanged += SyncContext_PropertyChanged;
                }
            }
        }

        private void SyncContext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The match is made on the literal property name, so renaming that property in the
            // context would silently stop the updates.
            if (e.PropertyName == "Configuration")
            {
                Configuration = SyncContext.Configuration;
            }
        }

        protected IConfiguration configuration;

        public IConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                // EditableSensor is reset before the dictionaries are cleared, because its setter
                // looks up the old initiator and its bound sensors in allSensors and would throw
                // KeyNotFoundException on an empty dictionary. Setting the filter text to empty
                // also removes the address filter.
                EditableSensor = null;
                AddressFilterText = String.Empty;
                
                // Each dictionary and its observable list hold the same items, so both are cleared
                // together to stay paired.
                allSensors.Clear();
                attachedSensors.Clear();
                masterSensors.Clear();

                AllSensors.Clear();
                AttachedSensors.Clear();
                MasterSensors.Clear();

                if (configuration != null)
                {
                    // Handlers are removed from the old configuration first, so its later events
                    // cannot change the lists built for the new one.
                    Configuration.SensorAdded -= SensorAdded;
                    Configuration.SensorRemoved -= SensorRemoved;
                    Configuration.SensorToSensorAttached -= SensorToSensorAttached;
                    Configuration.SensorToSensorDetached -= SensorToSensorDetached;
                }

                configuration = value;

                if (configuration != null)
                {
                    Configuration.SensorAdded += SensorAdded;
                    Configuration.SensorRemoved += SensorRemoved;
                    Configuration.SensorToSensorAttached += SensorToSensorAttached;
                    Configuration.SensorToSensorDetached += SensorToSensorDetached;

                    // The initial state is built through the same handlers as live events.
                    // EditableSensor is null at this point, so the binding replay only fills the
                    // initiator list.
                    foreach (var i in configuration.Sensors)
                    {
                        SensorAdded(i);
                    }

                    // Only sensors with at least one bound sensor are walked, and each of their
                    // bound sensors is replayed as one attach event.
                    foreach (var sensor in configuration.Sensors.Where(s => s.CountSlaveSensors > 0))
                    {
                        foreach (var i in sensor.SlaveSensors)
                        {
                            SensorToSensorAttached(sensor, i);
                        }
                    }
                }

                OnPropertyChanged(nameof(Configuration));
            }
        }

        protected ISensor editableSensor;

        public ISensor EditableSensor
        {
            get
            {
                return editableSensor;
            }
            protected set
            {
                // Choosing a sensor with the same address as the current one does nothing and
                // raises no notification.
                if(editableSensor != null && value != null && editableSensor.Address == value.Address)
                {
                    return;
                }

                // Every tick in the full list is cleared, so choices made for the previous
                // initiator are not carried over.
                foreach (var i in allSensors.Where(i => i.Value.IsSelected))
                {
                    i.Value.IsSelected = false;
                }

                // The previous initiator and its bound sensors become visible again before the
                // attached list is rebuilt.
                if (editableSensor != null)
                {
                    allSensors[editableSensor.Address].IsVisible = true;

                    foreach (var i in attachedSensors.Values)
                    {
                        allSensors[i.Value.Address].IsVisible = true;
                    }
                }

                AttachedSensors.Clear();
                attachedSensors.Clear();

                editableSensor = value;

                // The new initiator is hidden and unticked, and each sensor it launches moves into
                // the attached list and is hidden from the full list. The attached list therefore
                // holds the same SelectionItem objects as the full list. Every bound sensor must
                // already be in allSensors, or the lookup throws.
                if (editableSensor != null)
                {
                    allSensors[editableSensor.Address].IsVisible = false;
                    allSensors[editableSensor.Address].IsSelected = false;

                    foreach (var i in editableSensor.SlaveSensors)
                    {
                        var item = allSensors[i.Address];
                        attachedSensors.Add(i.Address, item);
                        AttachedSensors.Add(item);
                        item.IsVisible = false;
                    }
                }

                OnPropertyChanged(nameof(EditableSensor));
                OnPropertyChanged(nameof(NameActionType));
            }
        }

        protected string addressFilterText;

        public string AddressFilterText
        {
            get { return addressFilterText; }
            set
            {
                // Splits the text on dots, takes the first digit run from each part and drops
                // parts without digits. For example, "10.x.3a.b4.7" gives [10, 3, 4, 7]. A null
                // value throws, and a digit run beyond the int range makes int.Parse throw.
                var parts = value.Split('.').Select(i => Regex.Match(i, @"\d+").Value).Where(i => i.Length > 0).Select(i => int.Parse(i)).ToArray();

                // Text with no digits clears the filter, so every sensor passes.
                if (value.Length == 0 || parts.Length == 0)
                {
                    addressFilter = null;
                    addressFilterText = String.Empty;
                }
                else
                {
                    // Fewer than four numbers are padded with zeros and extra numbers are ignored:
                    // "192.5" becomes 192, 5, 0, 0, and "1.2.3.4.5" keeps the first four. The
                    // stored text is then replaced by the address's own ToString form.
                    var address = new int[4];

                    Array.Copy(parts, address, address.Length > parts.Length ? parts.Length : address.Length);

                    var filter = new DeviceAddress(address[0], address[1], address[2], address[3]);
                    addressFilter = filter;
                    addressFilterText = filter.ToString();
                }

                // Ticks are cleared because AddBinding checks only IsSelected and IsVisible, not
                // the filter. Without this, a ticked sensor hidden by the new filter could still
                // be bound without being seen.
                foreach (var i in allSensors.Where(i => i.Value.IsSelected))
                {
                    i.Value.IsSelected = false;
                }

                // Refresh reruns Filter over the full list's default view.
                CollectionViewSource.GetDefaultView(AllSensors).Refresh();

                OnPropertyChanged(nameof(AddressFilterText));
            }
        }

        /// <summary>
        /// Null means no address filter is applied.
        /// </summary>
        protected DeviceAddress addressFilter;

        public ICommand SelectEditableSensorCommand { get; protected set; }

        public ICommand ResetEditableSensorCommand { get; protected set; }

        public ICommand AddBindingCommand { get; protected set; }

        public ICommand RemoveBindingCommand { get; protected set; }

        public ICommand ImportStartupCommand { get; protected set; }

        public ICommand ExportStartupCommand { get; protected set; }
        #endregion

        #region Sorters
        protected SelectableSensorSorter allSensorSorter = new SelectableSensorSorter();

        protected SelectableSensorSorter attachedSensorSorter = new SelectableSensorSorter();

        /// <summary>
        /// This sorter is shared by the initiator list and by the attached view of every initiator
        /// it shows.
        /// </summary>
        protected StartupItemSorter masterSensorSorter = new StartupItemSorter();
        #endregion

        #region Collections
        /// <summary>
        /// Each dictionary maps an address to the same items held in the observable list next to
        /// it, giving handlers lookup by address. Every add or remove updates both.
        /// </summary>
        protected Dictionary<DeviceAddress, SelectionItem<ISensor>> allSensors = new Dictionary<DeviceAddress, SelectionItem<ISensor>>();

        public ObservableCollection<SelectionItem<ISensor>> AllSensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();

        protected Dictionary<DeviceAddress, SelectionItem<ISensor>> attachedSensors = new Dictionary<DeviceAddress, SelectionItem<ISensor>>();

        public ObservableCollection<SelectionItem<ISensor>> AttachedSensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();

        /// <summary>
        /// This holds a wrapper for every sensor that has appeared on either side of a binding, and
        /// is cleared only when Configuration is replaced. MasterSensors lists only the wrappers
        /// that currently launch something.
        /// </summary>
        protected Dictionary<DeviceAddress, StartupSensorViewModel> masterSensors = new Dictionary<DeviceAddress, StartupSensorViewModel>();

        public ObservableCollection<IStartupItem> MasterSensors { get; protected set; } = new ObservableCollection<IStartupItem>();
        #endregion

        #region Commands
        /// <summary>
        /// Sorting and the filter are set on the collections' default views, which for an
        /// ObservableCollection are ListCollectionView instances. Only the full list is filtered.
        /// </summary>
        public StartupViewModel():
            base()
        {
            (CollectionViewSource.GetDefaultView(AllSensors) as ListCollectionView).CustomSort = allSensorSorter;
            (CollectionViewSource.GetDefaultView(AttachedSensors) as ListCollectionView).CustomSort = attachedSensorSorter;
            (CollectionViewSource.GetDefaultView(MasterSensors) as ListCollectionView).CustomSort = masterSensorSorter;
            
            CollectionViewSource.GetDefaultView(AllSensors).Filter = Filter;

            SelectEditableSensorCommand = new RelayCommand(o => SelectEditableSensor());
            // Clearing the initiator makes its bound sensors visible again and empties the
            // attached list.
            ResetEditableSensorCommand = new RelayCommand(o => EditableSensor = null);

            AddBindingCommand = new RelayCommand(o => AddBinding());
            RemoveBindingCommand = new RelayCommand(o => RemoveBinding());

            ImportStartupCommand = new RelayCommand(o => ImportStartupData());
            ExportStartupCommand = new RelayCommand(o => ExportStartupData());
        }
        #endregion

        #region Discovery events handlers
        /// <summary>
        /// New items start visible and unticked. The dictionary is filled first, so a duplicate
        /// address throws ArgumentException before the list changes.
        /// </summary>
        private void SensorAdded(ISensor sensor)
        {
            var item = new SelectionItem<ISensor>()
            {
                Value = sensor,
                IsVisible = true
            };

            allSensors.Add(sensor.Address, item);
            AllSensors.Add(item);
        }

        private void SensorRemoved(ISensor sensor)
        {
            // If the removed sensor is the initiator, the selection is reset while the sensor is
            // still in allSensors, because the reset looks it up there.
            if (EditableSensor != null && EditableSensor.Address == sensor.Address)
            {
                EditableSensor = null;
            }

            // The address must be known, or this lookup throws KeyNotFoundException.
            var item = allSensors[sensor.Address];

            allSensors.Remove(sensor.Address);
            AllSensors.Remove(item);

            if (attachedSensors.ContainsKey(sensor.Address))
            {
                AttachedSensors.Remove(attachedSensors[sensor.Address]);
                attachedSensors.Remove(sensor.Address);
            }
        }

        private void SensorToSensorDetached(ISensor mSensor, ISensor sSensor)
        {
            // Both wrappers must exist, which holds for any pair reported earlier through
            // SensorToSensorAttached.
            var master = masterSensors[mSensor.Address];
            var slave = masterSensors[sSensor.Address];

            master.AttachedSensors.Remove(slave);

            // This reads the count at event time, so the initiator leaves the list only if the
            // configuration has already dropped the binding when the event fires.
            if(mSensor.CountSlaveSensors == 0)
            {
                MasterSensors.Remove(master);
            }

            if (attachedSensors.ContainsKey(sSensor.Address))
            {
                AttachedSensors.Remove(attachedSensors[sSensor.Address]);
                attachedSensors.Remove(sSensor.Address);

                // It comes back unticked, so the next add does not bind it again unasked.
                allSensors[sSensor.Address].IsVisible = true;
                allSensors[sSensor.Address].IsSelected = false;
            }
        }

        private void SensorToSensorAttached(ISensor mSensor, ISensor sSensor)
        {
            StartupSensorViewModel master = null;
            StartupSensorViewModel slave = null;

            // Wrappers are fetched or created by address, so one sensor's wrapper can appear under
            // several initiators and also show its own bound sensors. New wrappers get the shared
            // sorter.
            if (!masterSensors.ContainsKey(mSensor.Address))
            {
                master = new StartupSensorViewModel(mSensor);
                (CollectionViewSource.GetDefaultView(master.AttachedSensors) as ListCollectionView).CustomSort = masterSensorSorter;
                masterSensors.Add(mSensor.Address, master);
            }
            else
            {
                master = masterSensors[mSensor.Address];
            }

            if (!masterSensors.ContainsKey(sSensor.Address))
            {
                slave = new StartupSensorViewModel(sSensor);
                (CollectionViewSource.GetDefaultView(slave.AttachedSensors) as ListCollectionView).CustomSort = masterSensorSorter;
                masterSensors.Add(sSensor.Address, slave);
            }
            else
            {
                slave = masterSensors[sSensor.Address];
            }

            // An initiator enters the list with its first bound sensor. For example, A→B adds A to
            // the list, while a later A→C finds one child already there and only adds C.
            if(master.AttachedSensors.Count == 0)
            {
                MasterSensors.Add(master);
            }

            master.AttachedSensors.Add(slave);

            // When the initiator being edited gains a sensor, a new SelectionItem goes into the
            // attached list and the full-list item is hidden but keeps its tick. AddBinding skips
            // hidden items, so that tick is not bound again. A duplicate address throws here.
            if (EditableSensor != null && EditableSensor.Address == mSensor.Address)
            {
                var item = new SelectionItem<ISensor>()
                {
                    Value = sSensor
                };

                AttachedSensors.Add(item);
                attachedSensors.Add(sSensor.Address, item);

                allSensors[sSensor.Address].IsVisible = false;
            }
        }

        #endregion

        #region Extra methods
        public void SelectSensorByAddress(DeviceAddress address)
        {
            // The search ignores the filter and visibility; an unknown address leaves the current
            // selection unchanged.
            var item = AllSensors.Where(i => i.Value.Address == address).FirstOrDefault();

            if(item != null)
            {
                EditableSensor = item.Value;
            }
        }

        private void SelectEditableSensor()
        {
            // The first ticked item is taken in collection order, not in sorted display order.
            var value = AllSensors.Where(i => i.IsSelected).FirstOrDefault();

            if(value != null)
            {
                EditableSensor = value.Value;
            }
        }

        private bool Filter(object item)
        {
            if (addressFilter == null)
            {
                return true;
            }

            var sensor = item as SelectionItem<ISensor>;

            // An item passes when the filter's InRange accepts the sensor's address.
            return addressFilter.InRange(sensor.Value.Address);
        }
        #endregion

        #region Method for commands
        private void AddBinding()
        {
            if (Configuration == null || EditableSensor == null)
            {
                return;
            }

            // Visible items exclude the initiator and the sensors it already launches, so the list
            // cannot offer a self-binding or a repeat binding.
            var slaves = AllSensors.Where(i => i.IsSelected && i.IsVisible).Select(i => i.Value).ToArray();

            if(slaves.Length == 0)
            {
                return;
            }

            try
            {
                // An exception stops the loop; bindings made before it stay in place, and only the
                // first error is shown.
                foreach (var i in slaves)
                {
                    Configuration?.AttachSensorToSensor(EditableSensor.Address, i.Address);
                }
            }
            catch(Exception ex)
            {
                MessageBoxWindow.Show("Ошибки привязки", ex.Message);
            }
        }

        private void RemoveBinding()
        {
            if (Configuration == null || EditableSensor == null)
            {
                return;
            }

            // The array is a snapshot because the detach handler removes items from
            // AttachedSensors during the loop, and changing a live collection while it is being
            // enumerated throws.
            var slaves = AttachedSensors.Where(i => i.IsSelected).Select(i => i.Value).ToArray();

            if (slaves.Length == 0)
            {
                return;
            }

            try
            {
                foreach(var i in slaves)
                {
                    Configuration.DetachSensorToSensor(EditableSensor.Address, i.Address);
                }
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Ошибки привязки", ex.Message);
            }
        }

        /// <summary>
        /// Does nothing without a configuration. The file is read onto the current Configuration,
        /// and any failure is shown in a message that names binding a device to itself and a wrong
        /// device address as likely causes.
        /// </summary>
        private void ImportStartupData()
        {
            if(Configuration == null)
            {
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Выбор файла таблицы запуска",
                Filter = "Excel files (*.xlsx)|*.xlsx"
            };

            if (dlg.ShowDialog() == true && dlg.FileName.Length > 0)
            {
                try
                {
                    ConfigurationDataExportImport.ImportStartupTableFromExcel(Configuration, dlg.FileName);
                    MessageBoxWindow.Show("Импорт таблицы запуска", "Успешно");
                }
                catch (Exception ex)
                {
                    MessageBoxWindow.Show("Импорт таблицы запуска", "Ошибка импорта таблицы запуска (" + ex.Message + "). Причины ошибки: не допустима привязка АУ сам себя, не коректный адрес АУ.");
                }
            }
        }

        /// <summary>
        /// Does nothing without a configuration. The current startup table is written to the chosen
        /// Excel file, and the result or error is shown in a message.
        /// </summary>
        private void ExportStartupData()
        {
            if (Configuration == null)
            {
                return;
            }

            var dlg = new SaveFileDialog
            {
                Title = "Сохранение таблицы запусков",
                Filter = "Excel files (*.xlsx)|*.xlsx"
            };

            if (dlg.ShowDialog() == true && dlg.FileName.Length > 0)
            {
                try
                {
                    ConfigurationDataExportImport.ExportStartupTableToExcel(Configuration, dlg.FileName);
                    MessageBoxWindow.Show("Экспорт таблицы запуска", "Успешно");
                }
                catch (Exception ex)
                {
                    MessageBoxWindow.Show("Экспорт таблицы запуска", "Ошибка сохранения отчет о таблице запуска (" + ex.Message + ")");
                }
            }
        }
        #endregion
    }
}
