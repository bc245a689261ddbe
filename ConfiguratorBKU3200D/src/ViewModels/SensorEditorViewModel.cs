/*
 * Backs an editor for one addressable sensor in a configuration. It lists the sensors and zones
 * that can be attached to that sensor and those already attached. It writes edits of the
 * description and the external input/output settings to the configuration by the sensor's address.
 * Setting Configuration resets SourceSensor and subscribes to the configuration's attach/detach
 * events, and setting SourceSensor rebuilds the four lists. The commands only call the
 * configuration on a background task; the lists are moved by the event handlers when the
 * configuration reports each change.
 */
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System;
using System.Windows;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    internal class SensorEditorViewModel : ItemEditorViewModel
    {
        /// <summary>
        /// One sorter instance sorts both the available and the attached sensor views; zoneSorter
        /// does the same for the two zone views.
        /// </summary>
        protected SelectableSensorSorter sensorSorter = new SelectableSensorSorter();
        protected SelectableZoneSorter zoneSorter = new SelectableZoneSorter();

        protected IConfiguration configuration;
        protected IExternalOuputTypeInfo sourceExternalOuputType;
        protected ISensor sourceSensor;

        /// <summary>
        /// Sensors that can still be attached: every configuration sensor except the source sensor
        /// itself and its current slave sensors. The attach command reads each item's IsSelected
        /// flag.
        /// </summary>
        public ObservableCollection<SelectionItem<ISensor>> Sensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();

        /// <summary>
        /// Current slave sensors of SourceSensor; the detach command acts on the selected ones.
        /// </summary>
        public ObservableCollection<SelectionItem<ISensor>> AttachedSensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();

        /// <summary>
        /// Zones of the configuration not yet attached to SourceSensor.
        /// </summary>
        public ObservableCollection<SelectionItem<IZone>> Zones { get; protected set; } = new ObservableCollection<SelectionItem<IZone>>();

        public ObservableCollection<SelectionItem<IZone>> AttachedZones { get; protected set; } = new ObservableCollection<SelectionItem<IZone>>();

        public ICommand AttachSensorCommand { get; protected set; }
        public ICommand DetachSensorCommand { get; protected set; }
        public ICommand AttachZoneCommand { get; protected set; }
        public ICommand DetachZoneCommand { get; protected set; }

        /// <summary>
        /// Taken from the sensor type's setting when a non-null SourceSensor is assigned; assigning
        /// null keeps the previous values but still raises their change notifications.
        /// </summary>
        public bool IsExternal { get; protected set; }
        public bool IsExternalOutput { get; protected set; }

        public IConfiguration Configuration
        {
            get => configuration;
            set
            {
                // Clearing the source first empties all four lists, so no items from the old
                // configuration survive the switch.
                SourceSensor = null;

                if (configuration != null)
                {
                    // Unsubscribing keeps events from the old configuration from moving items in
                    // these lists.
                    configuration.SensorToSensorAttached -= SensorToSensorAttached;
                    configuration.SensorToSensorDetached -= SensorToSensorDetached;

                    configuration.ZoneToExternalSensorAttached -= ZoneToExternalSensorAttached;
                    configuration.ZoneToExternalSensorDetached -= ZoneToExternalSensorDetached;
                }

                configuration = value;

                if(configuration != null)
                {
                    // Each handler checks the master sensor's address, so events for other sensors
                    // are ignored.
                    configuration.SensorToSensorAttached += SensorToSensorAttached;
                    configuration.SensorToSensorDetached += SensorToSensorDetached;

                    configuration.ZoneToExternalSensorAttached += ZoneToExternalSensorAttached;
                    configuration.ZoneToExternalSensorDetached += ZoneToExternalSensorDetached;
                }

                OnPropertyChanged(nameof(Configuration));
            }
        }

        public IExternalOuputTypeInfo SourceExternalOuputType
        {
            get => sourceExternalOuputType;
            set
            {
                sourceExternalOuputType = value;
                OnPropertyChanged(nameof(SourceExternalOuputType));
            }
        }

        public ISensor SourceSensor
        {
            get => sourceSensor;
            set
            {
                // The lists are always cleared. They are filled again only when both the new
                // sensor and Configuration are non-null, so assigning null leaves them empty.
                Sensors.Clear();
                AttachedSensors.Clear();
                Zones.Clear();
                AttachedZones.Clear();

                sourceSensor = value;

                if (sourceSensor != null)
                {
                    Title = $"Редактирование адреса {sourceSensor.Type.Name} {sourceSensor.Address}";

                    IsExternal = (sourceSensor.Type.Setting as ISensorTypeSetting).IsExternal;

                    IsExternalOutput = (sourceSensor.Type.Setting as ISensorTypeSetting).IsExternalOutput;

                    if (Configuration != null)
                    {
                        // Except removes the current slaves using the elements' default equality,
                        // and the inner check drops the source sensor. For example, with sensors
                        // A, B and C, where A is the source and B its slave, only C is offered.
                        foreach (var sensor in Configuration.Sensors.Except(SourceSensor.SlaveSensors))
                        {
                            if (!sensor.Equals(sourceSensor))
                            {
                                Sensors.Add(new SelectionItem<ISensor>() { Value = sensor });
                            }
                        }

                        foreach (var sensor in sourceSensor.SlaveSensors)
                        {
                            AttachedSensors.Add(new SelectionItem<ISensor>() { Value = sensor });
                        }

                        // Zones are filtered only against the slave zones; there is no self-entry
                        // to exclude as there is for sensors.
                        foreach (var zone in Configuration.Zones.Except(SourceSensor.SlaveZones))
                        {
                            Zones.Add(new SelectionItem<IZone>() { Value = zone });
                        }

                        foreach (var zone in sourceSensor.SlaveZones)
                        {
                            AttachedZones.Add(new SelectionItem<IZone>() { Value = zone });
                        }
                    }
                }

                OnPropertyChanged(nameof(IsExternal));
                OnPropertyChanged(nameof(IsExternalOutput));
                OnPropertyChanged(nameof(SourceSensor));
            }
        }

        /// <summary>
        /// The getter reads from the sensor. The setter writes through the configuration by address
        /// and is skipped when the text is unchanged, so repeating a value raises no change.
        /// </summary>
        public string Description
        {
            get => SourceSensor?.Description;
            set
            {
                if (SourceSensor != null && SourceSensor.Description.Equals(value) == false)
                {
                    Configuration?.SetSensorDescription(SourceSensor.Address, value);
                    OnPropertyChanged(nameof(Description));                            
                }
            }
        }

        public string ExternalOuput => SourceSensor?.ExternalOuputTypeString;

        /// <summary>
        /// The accepted range is 0 to 3999. Any other value re-enters this setter with 0, which
        /// passes the check and stores 0. For example, 5000 ends up as 0, and the change
        /// notification comes from the inner call.
        /// </summary>
        public int ExternalOuputZoneNumber
        {
            get => SourceSensor?.ExternalOuputZoneNumber ?? 0;
            set
            {
                if (value <= 3999 && value >= 0)
                {
                    Configuration?.SetSensorExternalOuputZoneNumber(SourceSensor.Address, value);
                    OnPropertyChanged(nameof(ExternalOuputZoneNumber));
                }
                else
                {
                    ExternalOuputZoneNumber = 0;
                }
            }
        }

        public string ExternalInput => SourceSensor?.ExternalInputTypeString;

        /// <summary>
        /// Same rule as the output zone number: for example, -1 makes a second pass through this
        /// setter with 0, and 0 is stored.
        /// </summary>
        public int ExternalInputZoneNumber
        {
            get => SourceSensor?.ExternalInputZoneNumber ?? 0;
            set
            {
                if (value <= 3999 && value >= 0)
                {
                    Configuration?.SetSensorExternalInputZoneNumber(SourceSensor.Address, value);
                    OnPropertyChanged(nameof(ExternalInputZoneNumber));
                }
                else
                {
                    ExternalInputZoneNumber = 0;
                }
            }
        }

        /// <summary>
        /// Written through the configuration by the sensor's address, like the other external
        /// settings.
        /// </summary>
        public byte ExternalInputDelayReductionTime
        {
            get => SourceSensor?.ExternalInputDelayReductionTime ?? 0;
            set
            {
                if (value <= 255 && value >= 0)
                {
                    Configuration?.SetSensorExternalInputDelayReductionTime(SourceSensor.Address, value);
                    OnPropertyChanged(nameof(ExternalInputDelayReductionTime));
                }
                else
                {
                    ExternalInputDelayReductionTime = 0;
                }
            }
        }

        /// <summary>
        /// Accepts 0 to 255. For example, 300 is replaced by 0 through a recursive call to this
        /// setter.
        /// </summary>
        public int ExternalOuputDelay
        {
            get => SourceSensor?.ExternalOuputDelay ?? 0;
            set
            {
                if (value <= 255 && value >= 0)
                {
                    Configuration?.SetSensorExternalOuputDelay(SourceSensor.Address, value);
                    OnPropertyChanged(nameof(ExternalOuputDelay));
                }
                else
                {
                    ExternalOuputDelay = 0;
                }
            }
        }

        /// <summary>
        /// Each collection's default view gets a custom sorter, so items added later by the event
        /// handlers appear in sorted order rather than at the end. The sort belongs to these
        /// collection instances; a collection replaced through a protected setter would get a new,
        /// unsorted view.
        /// </summary>
        public SensorEditorViewModel()
        {
            (CollectionViewSource.GetDefaultView(Sensors) as ListCollectionView).CustomSort = sensorSorter;
            (CollectionViewSource.GetDefaultView(AttachedSensors) as ListCollectionView).CustomSort = sensorSorter;
            (CollectionViewSource.GetDefaultView(Zones) as ListCollectionView).CustomSort = zoneSorter;
            (CollectionViewSource.GetDefaultView(AttachedZones) as ListCollectionView).CustomSort = zoneSorter;

            // Each command starts its async operation; the operations handle their own errors and
            // busy state.
            AttachSensorCommand = new RelayCommand(async (o) => await AttachSensor());
            DetachSensorCommand = new RelayCommand(async (o) => await DetachSensor());

            AttachZoneCommand = new RelayCommand(async (o) => await AttachZone());
            DetachZoneCommand = new RelayCommand(async (o) => await DetachZone());
        }

        /// <summary>
        /// Applies a zone detach reported by the configuration, but only when the master sensor is
        /// the one being edited, matched by address. Single throws unless exactly one attached item
        /// has that zone number.
        /// </summary>
        private void ZoneToExternalSensorDetached(ISensor mSensor, IZone zone)
        {
            if(SourceSensor != null && SourceSensor.Address == mSensor.Address)
            {
                AttachedZones.Remove(AttachedZones.Where(i => i.Value.Number == zone.Number).Single());
                Zones.Add(new SelectionItem<IZone>() { Value = zone });
            }
        }

        /// <summary>
        /// Moves the reported zone from the available list to the attached list. Single throws
        /// unless the available list holds exactly one zone with that number.
        /// </summary>
        private void ZoneToExternalSensorAttached(ISensor mcSensor, IZone zone)
        {
            if (SourceSensor != null && SourceSensor.Address == mcSensor.Address)
            {
                Zones.Remove(Zones.Where(i => i.Value.Number == zone.Number).Single());
                AttachedZones.Add(new SelectionItem<IZone>() { Value = zone });
            }
        }

        /// <summary>
        /// Sensors are matched by address, not by object identity, when the entry is moved back to
        /// the available list.
        /// </summary>
        private void SensorToSensorDetached(ISensor mSensor, ISensor sSensor)
        {
            if (SourceSensor != null && SourceSensor.Address == mSensor.Address)
            {
                AttachedSensors.Remove(AttachedSensors.Where(i => i.Value.Address == sSensor.Address).Single());
                Sensors.Add(new SelectionItem<ISensor>() { Value = sSensor });
            }
        }

        /// <summary>
        /// Moves the reported slave sensor, matched by address, into the attached list for the
        /// sensor being edited.
        /// </summary>
        private void SensorToSensorAttached(ISensor mSensor, ISensor sSensor)
        {
            if (SourceSensor != null && SourceSensor.Address == mSensor.Address)
            {
                Sensors.Remove(Sensors.Where(i => i.Value.Address == sSensor.Address).Single());
                AttachedSensors.Add(new SelectionItem<ISensor>() { Value = sSensor });
            }
        }

        /// <summary>
        /// Attaches every selected available sensor to the source sensor. It does nothing without a
        /// configuration, a source sensor or a selection.
        /// </summary>
        private async Task AttachSensor()
        {         
            if(Configuration == null || SourceSensor == null)
            {
                return;
            }            

            // The selection is copied to an array before the background loop, so the loop does not
            // depend on Sensors, which the attach handler changes.
            var addedItems = Sensors.Where(i => i.IsSelected).ToArray();

            if (addedItems.Length == 0)
            {
                return;
            }
            else if (SourceSensor.Type.Id == 6 && AttachedZones.Any())
            {
                // A sensor with type id 6 may have either slave zones or slave sensors but not
                // both. Attaching sensors is refused while it has any attached zone, and
                // AttachZone applies the reverse rule.
                MessageBoxWindow.Show("Ошибка добавление зависимых АУ", $"MC-CA может иметь либо зависимые зоны, либо зависимые АУ", MessageBoxButton.OK);
                return;
            }
            // OnBusy is called inside the try, so OffBusy in the finally block runs after it even
            // when an attach call throws.
            try
            {
                OnBusy($"Добавление зависимых адресных устройств...");

                await Task.Run(() =>
                {
                    foreach (var item in addedItems)
                    {
                        // The sensors are attached one at a time. If one call throws, the loop
                        // stops, sensors attached before it stay attached, and one error message
                        // is shown.
                        Configuration.AttachSensorToSensor(SourceSensor.Address, item.Value.Address);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Добавление зависимых АУ", $"Ошибка при добавлении зависимых АУ ({ex.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Mirrors AttachSensor for the attached list; no type restriction applies to detaching.
        /// </summary>
        private async Task DetachSensor()
        {
            if (Configuration == null || SourceSensor == null)
            {
                return;
            }

            // The selection is copied to an array, so the detach handler can remove entries from
            // AttachedSensors without affecting this loop.
            var removedItems = AttachedSensors.Where(i => i.IsSelected).ToArray();

            if (removedItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy($"Удаление зависимых адресных устройств...");

                await Task.Run(() =>
                {
                    foreach (var item in removedItems)
                    {
                        // If one detach fails, the remaining selected sensors are not processed,
                        // and those already detached stay detached.
                        Configuration.DetachSensorToSensor(SourceSensor.Address, item.Value.Address);                        
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Удаление зависимых АУ", $"Ошибка при удалении зависимых АУ ({ex.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Attaches the selected available zones to the source sensor by zone number, with the same
        /// guards as AttachSensor.
        /// </summary>
        private async Task AttachZone()
        {
            if (Configuration == null || SourceSensor == null)
            {
                return;
            }

            var addedItems = Zones.Where(i => i.IsSelected).ToArray();

            if (addedItems.Length == 0)
            {
                return;
            }
            else if (SourceSensor.Type.Id == 6 && AttachedSensors.Any())
            {
                // The reverse of the rule in AttachSensor: zones are refused while a type-id-6
                // sensor has any slave sensor.
                MessageBoxWindow.Show("Ошибка добавление зависимых зон", $"MC-CA может иметь либо зависимые зоны, либо зависимые АУ", MessageBoxButton.OK);
                return;
            }
            try
            {
                OnBusy($"Добавление зон...");

                await Task.Run(() =>
                {
                    foreach (var item in addedItems)
                    {
                        // Zones are identified to the configuration only by number, together with
                        // the master sensor's address.
                        Configuration.AttachZoneToExternalSensor(SourceSensor.Address, item.Value.Number);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Добавление зоны", $"Ошибка при добавлении зоны ({ex.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Detaches the selected attached zones. The list is updated by the zone-detached handler
        /// rather than here.
        /// </summary>
        private async Task DetachZone()
        {
            if (Configuration == null || SourceSensor == null)
            {
                return;
            }

            var removedItems = AttachedZones.Where(i => i.IsSelected).ToArray();

            if (removedItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy($"Удаление зон...");

                await Task.Run(() =>
                {
                    foreach (var item in removedItems)
                    {
                        // A failing call stops the loop and leaves the zones detached before it as
                        // they are; the finally block still clears the busy state.
                        Configuration.DetachZoneToExternalSensor(SourceSensor.Address, item.Value.Number);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Удаление зоны", $"Ошибка при удалении зоны ({ex.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }
    }
}
