/*
 * Backs a zone edit window. It shows which sensors and deluge veils of a configuration are
 * attached to one zone and which are free, and lets the user move checked items between the two
 * sides. Assigning Configuration subscribes to its attach and detach events, and assigning
 * SourceZone rebuilds the four lists from the configuration and the zone. The commands never edit
 * the lists themselves: they call the configuration off the UI thread, and the lists change only
 * when the configuration's events reach the handlers here. Description and the two delay
 * properties also send edits to the configuration.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    class ZoneEditorViewModel : ItemEditorViewModel
    {
        protected IConfiguration configuration;
        protected IZone sourceZone;
        /// <summary>
        /// These are shared comparers: one sorter orders both sensor views and the other orders
        /// both veil views.
        /// </summary>
        protected SelectableSensorSorter sensorSorter = new SelectableSensorSorter();
        protected SelectableDelugeVeilSorter delugeVeilSorter = new SelectableDelugeVeilSorter();

        public ICommand AttachSensorCommand { get; protected set; }
        public ICommand DetachSensorCommand { get; protected set; }
        public ICommand AttachDelugeVeilCommand { get; protected set; }
        public ICommand DetachDelugeVeilCommand { get; protected set; }

        /// <summary>
        /// Each side holds SelectionItem wrappers, and their IsSelected flag marks what the
        /// commands will move.
        /// </summary>
        public ObservableCollection<SelectionItem<ISensor>> Sensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();
        public ObservableCollection<SelectionItem<ISensor>> AttachedSensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();

        public ObservableCollection<SelectionItem<IDelugeVeil>> DelugeVeils { get; protected set; } = new ObservableCollection<SelectionItem<IDelugeVeil>>();
        public ObservableCollection<SelectionItem<IDelugeVeil>> AttachedDelugeVeils { get; protected set; } = new ObservableCollection<SelectionItem<IDelugeVeil>>();               

        /// <summary>
        /// CustomSort is set on the default collection views, which are the views WPF binds to, so
        /// items added in any order are shown sorted. For a list the default view is a
        /// ListCollectionView, which allows the cast.
        /// </summary>
        public ZoneEditorViewModel()
        {
            ((ListCollectionView)CollectionViewSource.GetDefaultView(Sensors)).CustomSort = sensorSorter;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(AttachedSensors)).CustomSort = sensorSorter;

            ((ListCollectionView)CollectionViewSource.GetDefaultView(DelugeVeils)).CustomSort = delugeVeilSorter;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(AttachedDelugeVeils)).CustomSort = delugeVeilSorter;

            // Each command runs its async method, and the command parameter is ignored.
            AttachSensorCommand = new RelayCommand(async (o) => await AttachSensor());
            DetachSensorCommand = new RelayCommand(async (o) => await DetachSensor());

            AttachDelugeVeilCommand = new RelayCommand(async (o) => await AttachDelugeVeil());
            DetachDelugeVeilCommand = new RelayCommand(async (o) => await DetachDelugeVeil());
        }

        public IConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                // Clearing the zone first empties the four lists, so no items from the previous
                // configuration stay on screen.
                SourceZone = null;

                // Handlers are removed from the old configuration before subscribing to the new
                // one, so events from a replaced configuration no longer change the lists.
                if (configuration != null)
                {
                    configuration.DelugeVeilToZoneAttached -= Configuration_DelugeVeilToZoneAttached;
                    configuration.DelugeVeilToZoneDetached -= Configuration_DelugeVeilToZoneDetached;
                    configuration.SensorToZoneAttached -= Configuration_SensorToZoneAttached;
                }
                configuration = value;
                if (configuration != null)
                {
                    configuration.DelugeVeilToZoneAttached += Configuration_DelugeVeilToZoneAttached;
                    configuration.DelugeVeilToZoneDetached += Configuration_DelugeVeilToZoneDetached;
                    configuration.SensorToZoneAttached += Configuration_SensorToZoneAttached; 
                }

                OnPropertyChanged(nameof(Configuration));
            }
        }

        /// <summary>
        /// Runs when a veil leaves some zone, and only a change to the edited zone moves the veil
        /// from the attached list back to the free one. First requires a matching Number in
        /// AttachedDelugeVeils and throws if there is none.
        /// </summary>
        private void Configuration_DelugeVeilToZoneDetached(IZone zone, IDelugeVeil delugeVeil)
        {
            if (SourceZone != null && SourceZone.Number == zone.Number)
            {
                AttachedDelugeVeils.Remove(AttachedDelugeVeils.Where(i => i.Value.Number == delugeVeil.Number).First());
                DelugeVeils.Add(new SelectionItem<IDelugeVeil> { Value = delugeVeil });
            }
        }

        /// <summary>
        /// Mirror of the detach handler. Here the veil is removed from DelugeVeils with First, so
        /// it must be listed there.
        /// </summary>
        private void Configuration_DelugeVeilToZoneAttached(IZone zone, IDelugeVeil delugeVeil)
        {
            if (SourceZone != null && SourceZone.Number == zone.Number)
            {
                AttachedDelugeVeils.Add(new SelectionItem<IDelugeVeil> { Value = delugeVeil });
                DelugeVeils.Remove(DelugeVeils.Where(i => i.Value.Number == delugeVeil.Number).First());
            }
        }

        /// <summary>
        /// Reports a sensor moving from oldZone to newZone, with sensors matched by Address.
        /// Example: with zone 3 edited, a move from 2 to 3 adds the sensor to AttachedSensors, a
        /// move from 3 to 5 returns it to Sensors, and a move from 2 to 5 changes nothing here.
        /// </summary>
        private void Configuration_SensorToZoneAttached(IZone oldZone, IZone newZone, ISensor sensor)
        {
            if (SourceZone != null)
            {
                // A reassignment to the same zone leaves both lists as they are.
                if (oldZone.Number == newZone.Number)
                {
                    return;
                }

                // если устройство назначили текущей зоне - добавляем его к зависимым от нее
                if (SourceZone.Number == newZone.Number)
                {
                    AttachedSensors.Add(new SelectionItem<ISensor> { Value = sensor });
                    // FirstOrDefault gives null when the sensor is not listed, and Remove(null)
                    // then just returns false.
                    Sensors.Remove(Sensors.Where(i => i.Value.Address == sensor.Address).FirstOrDefault());
                    return;
                }

                // если устройство удалили из текущей зоны - убираем его из зависимых от нее
                if (SourceZone.Number == oldZone.Number)
                {
                    AttachedSensors.Remove(AttachedSensors.Where(i => i.Value.Address == sensor.Address).First());
                    Sensors.Add(new SelectionItem<ISensor> { Value = sensor });
                }
            }
        }

        /// <summary>
        /// Setting the zone rebuilds all four lists. A non-null zone needs Configuration to be set
        /// first, because the free lists are the configuration's items minus the zone's own.
        /// </summary>
        public IZone SourceZone
        {
            get
            {
                return sourceZone;
            }
            set
            {
                Sensors.Clear();
                AttachedSensors.Clear();
                DelugeVeils.Clear();
                AttachedDelugeVeils.Clear();

                sourceZone = value;

                if (sourceZone != null)
                {
                    Title = $"Редактирование зоны {sourceZone.Number}";

                    // Except uses the items' default equality, while the event handlers match
                    // items by Number or Address.
                    foreach (var delugeVeil in Configuration.DelugeVeils.Except(SourceZone.DelugeVeils))
                    {
                        DelugeVeils.Add(new SelectionItem<IDelugeVeil> { Value = delugeVeil, });
                    }
                    foreach (var attachedDelugeVeil in sourceZone.DelugeVeils)
                    {
                        AttachedDelugeVeils.Add(new SelectionItem<IDelugeVeil> { Value = attachedDelugeVeil });
                    }

                    foreach (var sensor in sourceZone.Sensors)
                    {
                        AttachedSensors.Add(new SelectionItem<ISensor> { Value = sensor, });
                    }
                    foreach (var sensor in Configuration.Sensors.Except(SourceZone.Sensors))
                    {
                        Sensors.Add(new SelectionItem<ISensor> { Value = sensor });
                    }
                }

                OnPropertyChanged(nameof(SourceZone));
            }
        }
        /// <summary>
        /// The new text goes to the configuration by zone number rather than into SourceZone, and
        /// the change notification makes the view reread it from the zone. Setting the same text
        /// again does nothing.
        /// </summary>
        public string Description
        {
            get
            {
                return SourceZone?.Description;
            }
            set
            {
                if (SourceZone != null && !SourceZone.Description.Equals(value))
                {
                    Configuration?.SetZoneDescription(SourceZone.Number, value);
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        /// <summary>
        /// Exposed as text for a text box. Text that int.TryParse rejects, such as "12a", is
        /// dropped without a message. Entering "30" when the current delay is already 30 makes no
        /// call either.
        /// </summary>
        public string ExtinguishmentDelay
        {
            get
            {
                // Without a zone the box shows an empty string.
                return SourceZone?.ExtinguishmentDelay.ToString() ?? string.Empty;
            }
            set
            {
                if (SourceZone != null)
                {
                    if (int.TryParse(value, out int delay))
                    {
                        if (SourceZone.ExtinguishmentDelay != delay)
                        {
                            Configuration?.SetZoneExtinguishmentDelay(SourceZone.Number, delay);
                            OnPropertyChanged(nameof(ExtinguishmentDelay));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Follows the same parsing rules as ExtinguishmentDelay, and the new value is passed to
        /// the configuration without a zone number.
        /// </summary>
        public string ReductionDelay
        {
            get
            {
                return SourceZone?.ReductionDelay.ToString() ?? string.Empty;
            }
            set
            {
                if (SourceZone != null)
                {
                    if (int.TryParse(value, out int delay))
                    {
                        if (SourceZone.ReductionDelay != delay)
                        {
                            Configuration?.SetZoneReductionDelay(delay);
                            OnPropertyChanged(nameof(ReductionDelay));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches every checked free sensor to the edited zone. The lists update later through
        /// Configuration_SensorToZoneAttached.
        /// </summary>
        private async System.Threading.Tasks.Task AttachSensor()
        {
            if (Configuration == null || SourceZone == null)
            {
                return;
            }
            // The selection is copied to an array on the UI thread, so the background loop never
            // enumerates Sensors while the event handlers change it.
            var addedItems = Sensors.Where(i => i.IsSelected).ToArray();
            if (addedItems.Length == 0)
            {
                return;
            }

            // An exception from any call ends the loop, reaches the await and is shown to the
            // user, and sensors attached before it stay attached. The finally block clears the
            // busy state in every case.
            try
            {
                OnBusy("Добавление зависимых адресных устройств...");
                // The configuration calls run off the UI thread. The events they raise go through
                // the configuration's dispatcher, so the handlers above run on the UI thread.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in addedItems)
                    {
                        Configuration.AttachSensorToZone(SourceZone.Number, item.Value.Address);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Добавление зависимых АУ",
                    $"Ошибка при добавлении зависимых АУ ({e.Message})",
                    MessageBoxButton.OK);
            }
            finally { OffBusy(); }
        }

        /// <summary>
        /// Detaching is done by assigning each checked sensor to zone 1. The SensorToZoneAttached
        /// event for that move, with this zone as the old one, puts the sensor back into Sensors.
        /// </summary>
        private async System.Threading.Tasks.Task DetachSensor()
        {
            if (Configuration == null || SourceZone == null)
            {
                return;
            }
            var removeItems = AttachedSensors.Where(i => i.IsSelected).ToArray();
            if (removeItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy("Удаление зависимых адресных устройств...");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in removeItems)
                    {
                        Configuration.AttachSensorToZone(1, item.Value.Address);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Удаление зависимых АУ",
                    $"Ошибка при удалении зависимых АУ ({e.Message})",
                    MessageBoxButton.OK);
            }
            finally { OffBusy(); }
        }

        /// <summary>
        /// Follows the same pattern for deluge veils, which are matched by Number. The list moves
        /// happen in Configuration_DelugeVeilToZoneAttached.
        /// </summary>
        private async System.Threading.Tasks.Task AttachDelugeVeil()
        {
            if (Configuration == null || SourceZone == null)
            {
                return;
            }
            var addedItems = DelugeVeils.Where(i => i.IsSelected).ToArray();
            if (addedItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy("Добавление зависимых дренчерных завес...");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in addedItems)
                    {
                        Configuration.AttachDelugeVeilToZone(SourceZone.Number, item.Value.Number);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Добавление зависимых дренчерных завес", 
                    $"Ошибка при добавлении зависимых зон ({e.Message})",
                    MessageBoxButton.OK);
            }
            finally { OffBusy(); }
        }

        /// <summary>
        /// Detaches every checked attached veil from the edited zone, and
        /// Configuration_DelugeVeilToZoneDetached then returns each one to DelugeVeils.
        /// </summary>
        private async System.Threading.Tasks.Task DetachDelugeVeil()
        {
            if (Configuration == null || SourceZone == null)
            {
                return;
            }
            var removeItems = AttachedDelugeVeils.Where(i => i.IsSelected).ToArray();
            if (removeItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy("Удаление зависимых дренчерных завес...");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in removeItems)
                    {
                        Configuration.DetachDelugeVeilToZone(SourceZone.Number, item.Value.Number);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Удаление зависимых дренчерных завес",
                    $"Ошибка при удалении зависимых дренчерных завес ({e.Message})",
                    MessageBoxButton.OK);
            }
            finally { OffBusy(); }
        }
    }
}
