/*
 * Shows the sensors of one selected KL as tiles: one hidden placeholder per sensor number across
 * all KL ranges is created when Configuration is set, then filled or blanked as the selected KL
 * changes and as the configuration reports sensors added or removed. Selection shared with other
 * views flows through SyncContext. Its property changes push Configuration, SelectedKL and
 * SelectedSensor into this model, and SetCurrent writes the chosen sensor back. Most commands
 * accept one item or a collection, keep only visible tiles, and run configuration edits in
 * Task.Run between OnBusy and OffBusy, showing any exception in a message box.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.EditWindows;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Контекст представление устройств
    /// </summary>
    class SensorsViewModel : ItemViewerBaseViewModel
    {
        /// <summary>
        /// Сортер сортировки устройств
        /// </summary>
        protected BuilderDeviceSorter sorter = new BuilderDeviceSorter();
        /// <summary>
        /// Коллекция всех устройств
        /// </summary>
        protected Dictionary<int, DeviceControlViewModel> items = new Dictionary<int, DeviceControlViewModel>();
        /// <summary>
        /// Признак редактирования
        /// </summary>
        public bool IsEditable { get => Configuration != null; }
        /// <summary>
        /// Контекст синхронизации представлений
        /// </summary>
        protected SyncBuilderContext syncContext;
        /// <summary>
        /// The setter only moves the PropertyChanged subscription from the old context to the new
        /// one and reads none of its values, so this model follows the context only from its next
        /// property change.
        /// </summary>
        public SyncBuilderContext SyncContext
        {
            get { return syncContext; }
            set
            {
                if (syncContext != null)
                    syncContext.PropertyChanged -= SyncContext_PropertyChanged;
                syncContext = value;
                if (syncContext != null)
                    syncContext.PropertyChanged += SyncContext_PropertyChanged;
            }
        }
        private void SyncContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are matched as literal strings; any other name is ignored.
            switch (e.PropertyName)
            {
                case "Configuration":
                    // Assigning Configuration resets the KL, the selection and all tiles, as its
                    // setter shows.
                    Configuration = SyncContext.Configuration;
                    break;
                case "SelectedKL":
                    // The SourceKL setter blanks every tile and refills them from the new KL's
                    // sensors.
                    SourceKL = SyncContext.SelectedKL;
                    break;
                case "SelectedSensor":
                    SelectedSensor = SyncContext.SelectedSensor;
                    break;
            }
        }
        /// <summary>
        /// Конфигурация
        /// </summary>
        protected IConfiguration configuration;
        public override IConfiguration Configuration
        {
            get { return configuration; }
            set
            {
                // These resets must come before items.Clear(). The SelectedSensor setter looks up
                // the old sensor's tile by number in items and would throw KeyNotFoundException on
                // an emptied dictionary.
                SourceKL = null;
                SelectedSensor = null;
                items.Clear();
                Items.Clear();
                // Detaching from the old configuration stops its sensor and KL events from
                // touching tiles that no longer exist.
                if (configuration != null)
                {
                    configuration.SensorAdded -= SensorAdded;
                    configuration.SensorRemoved -= SensorRemoved;
                    configuration.KLRemoved -= Configuration_KLRemoved;
                }

                configuration = value;
                if (configuration != null)
                {
                    // Enumerable.Min and Max throw InvalidOperationException on an empty sequence,
                    // so the configuration needs at least one KL setting.
                    var minSensorNumber = configuration.Setting.KLSettings
                        .Select(i => i.RangeSensors.From).Min();
                    var maxSensorNumber = configuration.Setting.KLSettings
                        .Select(i => i.RangeSensors.To).Max();

                    // The keys run from the smallest From to the largest To, e.g. 1..127.
                    // SensorAdded, SensorRemoved and SelectedSensor index items by sensor number
                    // and throw KeyNotFoundException for a number outside these keys.
                    foreach (var i in Enumerable.Range(minSensorNumber, maxSensorNumber - minSensorNumber + 1))
                    {
                        // Placeholders start hidden and without an address; SensorAdded fills them
                        // in.
                        var itemControl = new DeviceControlViewModel
                        {
                            Address = null,
                            Image = null,
                            IsVisible = false
                        };
                        // Both collections hold the same tile objects. The dictionary finds a tile
                        // by sensor number, and the observable collection gives the display order
                        // that SortData rearranges.
                        items[i] = itemControl;
                        Items.Add(itemControl);
                    }
                    // Handlers are attached only after every key exists, so events for sensors in
                    // range find their tile.
                    configuration.SensorAdded += SensorAdded;
                    configuration.SensorRemoved += SensorRemoved;
                    configuration.KLRemoved += Configuration_KLRemoved;
                }
                OnPropertyChanged("Configuration");
                OnPropertyChanged("IsEditable");
            }
        }
        /// <summary>
        /// Выбранное устройство верхней иерархии
        /// </summary>
        protected IKL sourceKL;
        public IKL SourceKL
        {
            get { return sourceKL; }
            set
            {
                // Assigning the same KL again is ignored, which keeps the tiles and the selection
                // unchanged.
                if (sourceKL == value)
                    return;
                // The selection is cleared while its tile is still marked, so IsSelected is reset
                // on it.
                SelectedSensor = null;
                // Every tile is blanked, not only those of the previous KL, since tiles are shared
                // across KLs.
                foreach (var i in items.Values)
                {
                    i.Address = null;
                    i.Image = null;
                    i.IsVisible = false;
                }
                // sourceKL must be assigned before the loop below. SensorAdded skips any sensor
                // whose KLA does not match SourceKL, so with the old value none would be shown.
                sourceKL = value;
                OnPropertyChanged("SourceKL");

                if (sourceKL != null)
                    foreach (var i in sourceKL.Sensors)
                        SensorAdded(i);
            }
        }
        /// <summary>
        /// Выбранное устройство
        /// </summary>
        protected ISensor selectedSensor;
        public ISensor SelectedSensor
        {
            get => selectedSensor;
            set
            {
                // Only the previous tile's IsSelected flag is cleared and the new one's set; both
                // sensors' numbers must be keys in items.
                if (selectedSensor == value)
                    return;
                if (selectedSensor != null)
                    items[selectedSensor.Number].IsSelected = false;
                selectedSensor = value;
                OnPropertyChanged("SelectedSensor");
                if (selectedSensor != null)
                    items[selectedSensor.Number].IsSelected = true;
            }
        }
        /// <summary>
        /// Устройства
        /// </summary>
        public ObservableCollection<IBuilderDeviceItem> Items { get; protected set; } = new ObservableCollection<IBuilderDeviceItem>();
        /// <summary>
        /// Команда установки зоны
        /// </summary>
        public ICommand SetZoneCommand { get; protected set; }
        /// <summary>
        /// Команда копирования 
        /// </summary>
        public ICommand CopyCommand { get; protected set; }

        public SensorsViewModel() : base()
        {
            // A single item is wrapped in an array. Otherwise the parameter is treated as a
            // sequence and hidden tiles are dropped, since they carry no address.
            RemoveCommand = new RelayCommand(o =>
            {
                if (o is IBuilderDeviceItem)
                    Remove(new IBuilderDeviceItem[] { o as IBuilderDeviceItem });
                else
                    Remove((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
            });
            SetDescriptionCommand = new RelayCommand(o =>
            {
                if (o is IBuilderDeviceItem)
                    SetDescription(new IBuilderDeviceItem[] { o as IBuilderDeviceItem });
                else
                    SetDescription((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
            });
            SetZoneCommand = new RelayCommand(o =>
            {
                if (o is IBuilderDeviceItem)
                    SetZone(new IBuilderDeviceItem[] { o as IBuilderDeviceItem });
                else
                    SetZone((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
            });
            // Copy, SetCurrent and Edit work on a single item only.
            CopyCommand = new RelayCommand(o=>Copy(o as IBuilderDeviceItem));
            SetCurrent = new RelayCommand(o =>
            {
                // The sensor is written to the shared context, not to SelectedSensor. This model's
                // selection changes only when the context then raises PropertyChanged for
                // SelectedSensor. With no configuration, null is written.
                SyncContext.SelectedSensor = Configuration?.GetSensor((o as IBuilderDeviceItem).Address);
            });
            EditCommand = new RelayCommand(o=>Edit(o as IBuilderDeviceItem));
            AddCommand = new RelayCommand(o => Add());
        }

        /// <summary>
        /// Addresses are compared with Equals. Removing the displayed KL blanks all tiles through
        /// the SourceKL setter.
        /// </summary>
        private void Configuration_KLRemoved(IKL kl)
        {
            if (SourceKL!=null && SourceKL.Address.Equals(kl.Address))
                SourceKL = null;
        }

        private void SensorRemoved(ISensor sensor)
        {
            // Only sensors whose KLA equals the displayed KL's address affect the tiles.
            if (SourceKL != null && 
                SourceKL.Address == sensor.Address.KLA)
            {
                // A selected sensor being removed is deselected first, while its tile is still set
                // up.
                if (SelectedSensor != null && SelectedSensor.Address == sensor.Address)
                    SelectedSensor = null;
                var control = items[sensor.Number];
                control.IsVisible = false;
                control.Address = null;
                control.Image = null;
            }
        }

        /// <summary>
        /// The tile chosen by sensor number is filled and shown, then the visible order is
        /// re-sorted. Loading a KL with n sensors therefore sorts n times.
        /// </summary>
        private void SensorAdded(ISensor sensor)
        {
            if (SourceKL != null && 
                SourceKL.Address == sensor.Address.KLA)
            {
                var control = items[sensor.Number];
                control.Name = sensor.Number.ToString();
                control.Address = sensor.Address;
                control.Number = sensor.Number;
                control.Image = sensor.Type.Image;
                control.IsVisible = true;
                SortData();
            }
        }

        /// <summary>
        /// Сортировка пожарного шлейфа
        /// </summary>
        protected void SortData()
        {
            // The sorted snapshot is taken first, and then each visible entry is moved to its
            // index. The loop stops at the first hidden entry in sorted order, so only that
            // leading visible run is placed.
            var sortedControls = Items.OrderBy(i => i, sorter).ToArray();
            for (int i = 0; i < sortedControls.Length && sortedControls[i].IsVisible; i++)
                Items.Move(Items.IndexOf(sortedControls[i]), i);
        }

        protected async void Copy(IBuilderDeviceItem item)
        {
            if (Configuration == null || SourceKL == null)
                return;
            var klSetting = SourceKL.Type.Setting as KLTypeSetting; 

            // Candidates are the KL type's sensor range minus numbers already used. For example,
            // From 1 and Count 5 with sensors 1, 2 and 4 give 3 and 5.
            var newAddressItems = Enumerable
                .Range(klSetting.RangeSensors.From, klSetting.RangeSensors.Count)
                .Except(SourceKL.Sensors.Select(b => b.Number))
                .Select(i => new SelectionItem<int> { Value = i, Name = i.ToString() });
            var requestNewNumber = CommonFunction.RequestChooseItem<SelectionItem<int>>( "Копирование", "Выберете новый адрес:",
                newAddressItems, newAddressItems.FirstOrDefault());
            // Item1 is whether the dialog was confirmed; Item2 is the chosen entry.
            if (!requestNewNumber.Item1)
                return;

            // For this KL type the numbers after copying must have no gaps from From up to the
            // highest. With From 1, sensors 1 to 3 and a choice of 5, the range 1..5 minus
            // {1,2,3,5} leaves {4}, so the copy is refused; choosing 4 passes.
            if (SourceKL.Type.Id == (int)KLTypeId.BKI) 
            {
                var currentNumbers = SourceKL.Sensors.Select(i => i.Number).Union( new List<int> { requestNewNumber.Item2.Value});
                var numberFrom = (sourceKL.Type.Setting as KLTypeSetting).RangeSensors.From;
                var numberTo = currentNumbers.Max();
                // Checks every number from numberFrom through numberTo, e.g. 1..5.
                var count = Enumerable.Range(numberFrom, numberTo - numberFrom + 1).Except(currentNumbers).Count();
                if (count != 0)
                {
                    MessageBoxWindow.Show("Ошибка добавление АУ", "Набор АУ не должен содержать промежутки в адресах после операции добавления.", MessageBoxButton.OK);
                    return;
                }
            }

            try
            {
                // OffBusy sits in finally, so the busy state ends whether the copy succeeds or
                // throws.
                OnBusy("Подождите");
                await Task.Run(() => 
                {
                    // The target address keeps MainBKU, BKU and KL of the source and changes only
                    // the sensor number.
                    Configuration.CopySensor(item.Address, new DeviceAddress(item.Address.MainBKU, item.Address.BKU, item.Address.KL, requestNewNumber.Item2.Value));
                });
            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Ошибка", err.Message, MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }

        }

        /// <summary>
        /// Удаление
        /// </summary>
        protected async void Remove(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            // An empty selection returns before any dialog is shown.
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
                return;
            if (MessageBoxWindow.Show("Удаление устройств", "Удалить выбранные устройства", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            if (SourceKL.Type.Id == (int)KLTypeId.BKI)
            {
                // The numbers that remain after removal are checked for gaps. With From 1 and
                // sensors 1 to 5, removing 3 leaves 1, 2, 4, 5, and the missing 3 blocks the
                // removal; removing 5 passes. Removing every sensor leaves count at 0, so it is
                // allowed.
                var currentNumbers = SourceKL.Sensors.Select(i => i.Number).Except(selectedItems.Select(i => i.Number));
                var numberFrom = (sourceKL.Type.Setting as KLTypeSetting).RangeSensors.From;
                var count = 0;
                if (currentNumbers.Any())
                {
                    var numberTo = currentNumbers.Max();
                    // As in Copy, the gap check runs from From through the highest number left.
                    count = Enumerable.Range(numberFrom, numberTo - numberFrom + 1).Except(currentNumbers).Count();
                }
                if (count != 0)
                {
                    MessageBoxWindow.Show("Ошибка удаления АУ", "Набор АУ не должен содержать промежутки в адресах после операции удаления.", MessageBoxButton.OK);
                    return;
                }
            }
            try
            {
                OnBusy("Подождите");
                await Task.Run(()=>
                {
                    // Sensors are removed one at a time. If a removal throws, the earlier removals
                    // stay done and the rest are skipped.
                    foreach (var i in selectedItems)
                        Configuration.RemoveSensor(i.Address);
                });
            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Ошибка", err.Message, MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Установить описание
        /// </summary>
        protected void SetDescription(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
                return;
            try
            {
                // This runs synchronously on the calling thread, with no busy state. The maximum
                // length comes from the configuration settings, and the one text entered is
                // applied to every selected item.
                var requestResult = CommonFunction.RequestInputText("Ввод описания", "Введите описание:", Configuration.Setting.DescriptionLenght, string.Empty);
                if (requestResult.Item1)
                    foreach (var i in selectedItems)
                        Configuration.SetSensorDescription(i.Address, requestResult.Item2);
            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Изменение описания", "Ошибка при изменении описания (" + err.Message + ")", MessageBoxButton.OK);
            }
        }

        protected async void SetZone(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
                return;
            // Existing zones are listed first, then unused numbers in the configured zone range.
            // With range 1..4 and only zone 2 present, the list is 2, 1, 3, 4, and the first entry
            // is preselected.
            var zones = Configuration.Zones.Select
            (
                i => new SelectionItem<int>
                {
                    Value = i.Number,
                    Name = i.ToString()
                }
            );
            zones = zones.Concat(Enumerable.Range(Configuration.Setting.RangeZones.From, Configuration.Setting.RangeZones.Count)
            .Except(Configuration.Zones.Select(i => i.Number))
            .Select
            (
                i => new SelectionItem<int>
                {
                    Value = i,
                    Name = i.ToString()
                }
            ));

            var requestZoneResult = CommonFunction.RequestChooseItem<SelectionItem<int>>("Выбор зоны", "Выберете зону:",
                zones, zones.FirstOrDefault());
            if (!requestZoneResult.Item1)
                return;
            try
            {
                OnBusy("Подождите");
                await Task.Run(()=>
                {
                    // A chosen number with no zone yet gets a new zone using the default delays
                    // from the zone settings, before the items are attached to it.
                    if (!Configuration.ContainsZone(requestZoneResult.Item2.Value))
                        Configuration.AddZone(1, requestZoneResult.Item2.Value,
                            Configuration.Setting.ZoneSettings.DefaultExtinguishmentDelay,
                            Configuration.Setting.ZoneSettings.DefaultReductionDelay,
                            string.Empty);
                    foreach (var i in selectedItems)
                        Configuration.AttachSensorToZone(requestZoneResult.Item2.Value, i.Address);
                });
            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Ошибка", err.Message, MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        protected void Edit(IBuilderDeviceItem item)
        {
            // If Editors is null, nothing happens.
            Editors?.OpenSensorEditor(item.Address);
        }

        protected void Add()
        {
            // Adding opens the KL editor for the displayed KL rather than creating a sensor here.
            // Without a selected KL, the command does nothing.
            if(SourceKL != null)
                Editors.OpenKLEditor(SourceKL);
        }
    }
}
