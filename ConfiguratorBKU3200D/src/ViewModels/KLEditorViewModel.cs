/*
 * Keeps an editor for one line controller (IKL) in step with a shared IConfiguration. Sensors
 * lists the devices attached to SourceKL, and FreeSensors lists the numbers in the KL type's
 * sensor range that are still unused. Setting Conf moves the SensorAdded/SensorRemoved
 * subscriptions and clears SourceKL, so Conf has to be set before SourceKL. Add and Remove change
 * only the configuration, on a background task; the configuration's events then move items between
 * the two lists. Before adding, Add asks for device type, logical input or output type and zone
 * through dialogs, and each cancel stops with nothing changed.
 */
namespace ConfiguratorBKU3200D.ViewModels
{
    #region

    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using System.Windows.Input;

    using Commands;

    using Dialogs;

    using Microsoft.Win32;

    using Models;

    using Utils;

    #endregion

    /// <summary>
    /// Editor state for the KL selected in SourceKL, working against the configuration held in
    /// Conf.
    /// </summary>
    internal class KLEditorViewModel : ItemEditorViewModel
    {
        protected IConfiguration conf;

        /// <summary>
        /// Both default collection views get custom sorters, so bound views show items in sorter
        /// order however the items are appended.
        /// </summary>
        public KLEditorViewModel()
        {
            ((ListCollectionView)CollectionViewSource.GetDefaultView(this.Sensors)).CustomSort = this.sensorSorter;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(this.FreeSensors)).CustomSort = this.freeSensorSorter;

            // The command parameter is ignored; Add and Remove work from the IsSelected flags of
            // the list items.
            this.AddCommand = new RelayCommand(async o => await this.Add());
            this.RemoveCommand = new RelayCommand(async o => await this.Remove());
        }

        public ICommand AddCommand { get; protected set; }

        public ICommand RemoveCommand { get; protected set; }

        public IConfiguration Conf
        {
            get
            {
                return this.conf;
            }

            set
            {
                // Clearing SourceKL first empties both lists, so nothing from the previous
                // configuration stays visible.
                this.SourceKL = null;
                // Unhooking the old configuration stops its sensor events from changing these
                // lists.
                if (this.conf != null)
                {
                    this.conf.SensorAdded -= this.SensorAdded;
                    this.conf.SensorRemoved -= this.SensorRemoved;
                }

                this.conf = value;
                if (this.conf != null)
                {
                    this.conf.SensorAdded += this.SensorAdded;
                    this.conf.SensorRemoved += this.SensorRemoved;
                }

                this.OnPropertyChanged("Conf");
            }
        }

        public IKL SourceKL
        {
            get
            {
                return this.sourceKL;
            }

            set
            {
                // Both lists are rebuilt on every assignment, and assigning null leaves them
                // empty.
                this.Sensors.Clear();
                this.FreeSensors.Clear();

                this.sourceKL = value;
                if (this.sourceKL != null)
                {
                    this.Title = $"Редактирование {this.sourceKL.Type.Name} {this.sourceKL.Address}";

                    foreach (var availableSensor in this.sourceKL.Sensors)
                    {
                        this.Sensors.Add(new SelectionItem<ISensor> { Value = availableSensor, Name = $"{availableSensor.Type.Name} {availableSensor.Number}" });
                    }

                    // Free numbers come from the range in the type's KLTypeSetting. With From=1,
                    // Count=8 and attached sensors 2 and 5, FreeSensors gets 1, 3, 4, 6, 7, 8.
                    var setting = this.SourceKL.Type.Setting as KLTypeSetting;
                    foreach (var sensorNumber in Enumerable.Range(setting.RangeSensors.From, setting.RangeSensors.Count).Except(SourceKL.Sensors.Select(s => s.Number)))
                    {
                        this.FreeSensors.Add(new SelectionItem<int> { Value = sensorNumber });
                    }
                }

                this.OnPropertyChanged("SourceKL");
            }
        }

        public string Description
        {
            get
            {
                return this.SourceKL?.Description;
            }

            set
            {
                if (this.SourceKL != null)
                {
                    // Text equal to the current description causes no write and no notification. A
                    // null Conf skips the write but still raises the notification.
                    if (!this.SourceKL.Description.Equals(value))
                    {
                        this.Conf?.SetKLDescription(this.SourceKL.Address, value);
                        this.OnPropertyChanged("Description");
                    }
                }
            }
        }

        /// <summary>
        /// Sorter for the Sensors view, assigned in the constructor.
        /// </summary>
        protected SelectableSensorSorter sensorSorter = new SelectableSensorSorter();

        protected SelectableIntegerSorter freeSensorSorter = new SelectableIntegerSorter();

        public ObservableCollection<SelectionItem<ISensor>> Sensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();
        public ObservableCollection<SelectionItem<int>> FreeSensors { get; protected set; } = new ObservableCollection<SelectionItem<int>>();
        /// <summary>
        /// Add passes these values to AddSensor for every added device. Add resets the type names
        /// and IDs on each run, but it does not change the zone numbers, delay, reduction time or
        /// discription.
        /// </summary>
        public byte requestExternalOuputTypeIDResult;
        public string requestExternalOuputTypeResultToString = "";
        public int requestExternalOuputZoneNumberResult;
        public int requestExternalOuputDelayResult = 0;
        public byte requestExternalInputTypeIDResult;
        public string requestExternalInputTypeResultToString = "";
        public int requestExternalInputZoneNumberResult;
        public byte requestExternalInputDelayReductionTimeResult;
        public string discription = "";
        protected IKL sourceKL;

        /// <summary>
        /// Sensors on other KLs are ignored by comparing their KLA with this KL's address. Single
        /// throws unless the sensor appears exactly once in Sensors.
        /// </summary>
        private void SensorRemoved(ISensor sensor)
        {
            if (this.SourceKL != null)
            {
                if (this.SourceKL.Address == sensor.Address.KLA)
                {
                    this.FreeSensors.Add(new SelectionItem<int> { Value = sensor.Number });
                    var sourceItem = this.Sensors.Where(i => i.Value.Equals(sensor)).Single();
                    this.Sensors.Remove(sourceItem);
                }
            }
        }

        /// <summary>
        /// Does the reverse of SensorRemoved: the sensor joins Sensors and its number leaves
        /// FreeSensors. Single requires that number to be listed exactly once among the free ones.
        /// </summary>
        private void SensorAdded(ISensor sensor)
        {
            if (this.SourceKL != null)
            {
                if (this.SourceKL.Address == sensor.Address.KLA)
                {
                    this.Sensors.Add(new SelectionItem<ISensor> { Value = sensor, Name = $"{sensor.Type.Name} {sensor.Number}" });
                    var freeSourceItem = this.FreeSensors.Where(i => i.Value == sensor.Number).Single();
                    this.FreeSensors.Remove(freeSourceItem);
                }
            }
        }

        /// <summary>
        /// Steps run in order: guards, the BKI gap rule, the device-type dialog, a type-specific
        /// logical type dialog with a per-main-BKU limit, the zone dialog, then the background add.
        /// </summary>
        private async Task Add()
        {
            if (this.Conf == null || this.SourceKL == null)
            {
                return;
            }

            // The selected free numbers become the numbers of the new sensors, so with nothing
            // selected there is nothing to add.
            var addedItems = this.FreeSensors.Where(i => i.IsSelected).ToArray();
            if (addedItems.Length == 0)
            {
                return;
            }
            // СПЕЦИАЛЬНОЕ ПРАВИЛО ДЛЯ БКИ.GP-03 ПРЕДПОЛАГАЕТ, ЧТО В КЛ НЕ ДОЛЖНО БЫТЬ ПРОПУСКОВ НА ИНДИКАТОРАХ
            if (SourceKL.Type.Id == (int)KLTypeId.BKI) {
                // Union gives the numbers the KL would hold after the add. Max cannot meet an
                // empty set here because addedItems is non-empty.
                var indicatorsInKL = this.SourceKL.Sensors.Select(i => i.Number).Union(addedItems.Select(i => i.Value));

                var firstNumber = (this.sourceKL.Type.Setting as KLTypeSetting).RangeSensors.From;
                var lastNumber = indicatorsInKL.Max();
                // Checks From through the highest number; with From=1 and Max=4 this checks 1..4
                // and reports a gap if, say, 3 is absent.
                var isExistGap = Enumerable.Range(firstNumber, lastNumber - firstNumber + 1).Except(indicatorsInKL).Any();
                if (isExistGap)
                {
                    MessageBoxWindow.Show("Ошибка добавление АУ", "Набор АУ не должен содержать промежутки в адресах после операции добавления.");
                    return;
                }
            }
            //получение начальных переменных для БКУ под конкретное устройство
            try
            {
                //очищение базовых настроек
                requestExternalInputTypeResultToString = string.Empty;
                requestExternalInputTypeIDResult = 0;
                requestExternalOuputTypeResultToString = string.Empty;
                requestExternalOuputTypeIDResult = 0;
               
                // The first BKUSettings entry supplies the MaxNumberExternalOuput and
                // MaxNumberExternalInput limits checked below.
                var addSensorSetting = Conf.Setting.BKUSettings.FirstOrDefault();

                var klType = this.SourceKL.Type;
                // Only device types whose Id appears in the KL type's Relations are offered.
                var selectedSensorTypes = Conf.Setting.DeviceTypes.Where(i => klType.Relations.Contains(i.Id));

                var requestDeviceTypeResult = CommonFunction.RequestChooseItem(title: "Выбор типа устройства",
                                                    question: "Выберете тип для добавляемых адресов",
                                                    items: selectedSensorTypes,
                                                    defaultValue: selectedSensorTypes.FirstOrDefault());

                // Item1 is false when the dialog is cancelled, and Add then ends before anything
                // is changed.
                if (!requestDeviceTypeResult.Item1)
                {
                    return;
                }
                //логика добавления МКП
                if (requestDeviceTypeResult.Item2.Name == "МКП-СА и Р")
                {
                    // Counts devices of the chosen type under the same main BKU; that count plus
                    // the number being added may not exceed MaxNumberExternalOuput.
                    if (Conf.Sensors.Where(p => p.Address.MainBKUA == this.SourceKL.Address.MainBKUA && p.Type.Id == requestDeviceTypeResult.Item2.Id).ToArray().Length + addedItems.Length <= addSensorSetting.MaxNumberExternalOuput)
                    {                        
                        var outputTypeInfoCollection = this.Conf.Setting.ExternalOuputType;

                        var requestExternalOuputTypeResult = CommonFunction.RequestChooseItem<IExternalOuputTypeInfo> ("Выбор типа логического выхода",
                                     "Выберете тип для логического выхода", outputTypeInfoCollection,
                                     outputTypeInfoCollection.FirstOrDefault());

                        if (!requestExternalOuputTypeResult.Item1)
                        {
                            return;
                        }

                        requestExternalInputTypeResultToString = string.Empty;
                        requestExternalOuputTypeResultToString = requestExternalOuputTypeResult.Item2.Name.ToString();
                        requestExternalInputTypeIDResult = 0;
                        // The Id is converted through its string form into a byte, so a value
                        // outside 0..255 throws and the catch below reports it.
                        requestExternalOuputTypeIDResult = byte.Parse(requestExternalOuputTypeResult.Item2.Id.ToString());
                    }
                    else
                    {
                        MessageBoxWindow.Show("Добавление МКП-СА и Р", "Ошибка при добавлении МКП-СА и Р, на систему допустимо не более 50 МКП-СА и Р!");
                        return;
                    }
                }
                //логика добавления МС
                if (requestDeviceTypeResult.Item2.Name == "МС-СА")
                {
                    // With MaxNumberExternalInput 50, 48 existing МС-СА on this main BKU plus 3
                    // selected give 51, so the add is refused. Types other than the two named skip
                    // both logical type dialogs and keep the zero and empty values set above.
                    if (Conf.Sensors.Where(p => p.Address.MainBKUA == this.SourceKL.Address.MainBKUA && p.Type.Id == requestDeviceTypeResult.Item2.Id).ToArray().Length + addedItems.Length <= addSensorSetting.MaxNumberExternalInput)                    {
                       
                        var requestExternalImputTypeResult = CommonFunction.RequestChooseItem<IExternalInputTypeInfo>
                           ("Выбор типа логического входа",

                             "Выберете тип для логического входа", Conf.Setting.ExternalInputType,

                             Conf.Setting.ExternalInputType.FirstOrDefault());

                        if (!requestExternalImputTypeResult.Item1)
                        {
                            return;
                        }

                        requestExternalOuputTypeResultToString = string.Empty;
                        requestExternalInputTypeResultToString = requestExternalImputTypeResult.Item2.Name.ToString();
                        requestExternalOuputTypeIDResult = 0;
                        requestExternalInputTypeIDResult = byte.Parse(requestExternalImputTypeResult.Item2.Id.ToString());                        
                    }
                    else
                    {                       
                        MessageBoxWindow.Show("Добавление МC-СА", "Ошибка при добавлении МC-СА, на систему допустимо не более 50 МC-СА!");
                        return;
                    }
                }

                //выбор зоны для настройки
                var zoneItems =
                   Conf.Zones.Select(i => new SelectionItem<int> { Value = i.Number, Name = i.ToString() })
                   .Concat(Enumerable.Range(Conf.Setting.RangeZones.From, Conf.Setting.RangeZones.Count).Except(Conf.Zones.Select(i => i.Number)).Select(i => new SelectionItem<int> { Value = i, Name = i.ToString() }));

                // Existing zones come first, then unused numbers from RangeZones. With range 1..4
                // and zones 1 and 3, the offered order is 1, 3, 2, 4. The result is null on
                // cancel.
                var selectionZoneResult = CommonFunction.SelectZone("Выбор зоны", "Выберете зону", zoneItems,
                                    Conf.Setting.RangeZones.From, Conf.Setting.RangeZones.To);

                if (!selectionZoneResult.HasValue)
                {
                    return;
                }

                // Busy state starts only after every dialog. Earlier returns inside the try still
                // reach OffBusy in finally.
                this.OnBusy("Добавление адресных устройств...");

                await Task.Run(
                          () =>
                              {
                                  // A missing zone is created first with default delays, so
                                  // AttachSensorToZone has a zone to attach to.
                                  if (!this.Conf.ContainsZone(selectionZoneResult.Value))
                                  {
                                      this.Conf.AddZone(
                                          1,
                                          selectionZoneResult.Value,
                                          this.Conf.Setting.ZoneSettings.DefaultExtinguishmentDelay,
                                          this.Conf.Setting.ZoneSettings.DefaultReductionDelay,
                                          "");
                                  }

                                  // Every selected number gets the same device type, logical type
                                  // and zone. The SensorAdded event then moves each one from
                                  // FreeSensors to Sensors.
                                  foreach (var item in addedItems)
                                  {
                                    
                                      // The address is built from SourceKL's main BKU, BKU and KL
                                      // number, with the selected value cast to byte as the sensor
                                      // number.
                                      var addedSensor = this.Conf.AddSensor(this.SourceKL.Address.MainBKU, this.SourceKL.Address.BKU, this.SourceKL.Number, (byte)item.Value,requestDeviceTypeResult.Item2.Id,requestExternalOuputTypeResultToString, 
                                          requestExternalOuputTypeIDResult,
                                          requestExternalOuputZoneNumberResult,
                                          requestExternalOuputDelayResult,1,discription, requestExternalInputTypeResultToString,requestExternalInputTypeIDResult,requestExternalInputZoneNumberResult,requestExternalInputDelayReductionTimeResult);

                                      this.Conf.AttachSensorToZone(selectionZoneResult.Value, addedSensor.Address);


                                  }
                              });
            }
            catch (Exception e)
            {
                // An exception from any dialog or from the background loop ends the add and is
                // shown with its message.
                MessageBoxWindow.Show("Добавление АУ", $"Ошибка при добавлении АУ ({e.Message})");
            }
            finally
            {
                   this.OffBusy();
            }
        }

        /// <summary>
        /// Only the configuration is changed here; the SensorRemoved event updates both lists.
        /// </summary>
        private async Task Remove()
        {
            if (this.Conf == null)
            {
                return;
            }

            var removeItems = this.Sensors.Where(i => i.IsSelected).ToArray();
            if (removeItems.Length == 0)
            {
                return;
            }

            if (this.SourceKL.Type.Id == (int)KLTypeId.BKI)
            {
                // Remaining numbers after removal; DefaultIfEmpty below makes removing every
                // indicator give an empty span, so the check passes.
                var indicatorsInKL = this.SourceKL.Sensors.Select(i => i.Number).Except(removeItems.Select(i => i.Value.Number));

                var firstNumber = (this.sourceKL.Type.Setting as KLTypeSetting).RangeSensors.From;
                // With From=1 and remaining numbers 1, 2 and 4, the check spans 1..4, misses 3 and
                // refuses the removal. With nothing remaining, Max is 0 and Range(1, 0) is empty.
                var lastNumber = indicatorsInKL.DefaultIfEmpty(firstNumber - 1).Max();
                var isExistGap = Enumerable.Range(firstNumber, lastNumber - firstNumber + 1).Except(indicatorsInKL).Any();
                if (isExistGap)
                {
                    MessageBoxWindow.Show("Ошибка удаления АУ", "Набор АУ не должен содержать промежутки в адресах после операции удаления.");
                    return;
                }
            }

            try
            {
                this.OnBusy("Удаление адресных устройств...");

                await Task.Run(
                          () =>
                          {
                              foreach (var item in removeItems)
                              {
                                  // Each selected sensor is removed by its full address.
                                  this.Conf.RemoveSensor(item.Value.Address);
                              }
                          });
            }
            catch (Exception e)
            {
                // An exception during the loop ends the removal, and its message is shown.
                MessageBoxWindow.Show("Удаление АУ", $"Ошибка при удалении АУ ({e.Message})");
            }
            finally
            {
                this.OffBusy();
            }
        }
    }
}
