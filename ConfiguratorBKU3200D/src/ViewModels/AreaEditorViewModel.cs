/*
 * Edits one area of a configuration: its description, number of starts and the zones it holds.
 * Configuration must be set before SourceArea, whose setter fills the area's zones and the zone
 * numbers no area uses. Edits go to the configuration by area number rather than to the area
 * object. Add and Remove do not touch the lists themselves; the handlers of the configuration's
 * zone events keep them current.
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
    /// <summary>
    /// Editor for one area: its description, number of starts and zones. Zones are added from the
    /// free zone numbers and removed, and the lists follow the configuration's events.
    /// </summary>
    class AreaEditorViewModel : ItemEditorViewModel
    {
        protected IConfiguration configuration;
        protected IArea sourceArea;
        protected SelectableZoneSorter zoneSorter = new SelectableZoneSorter();
        protected SelectableIntegerSorter freeZoneSorter = new SelectableIntegerSorter();

        public ICommand AddCommand { get; protected set; }
        public ICommand RemoveCommand { get; protected set; }

        public ObservableCollection<SelectionItem<IZone>> Zones { get; protected set; } = new ObservableCollection<SelectionItem<IZone>>();
        public ObservableCollection<SelectionItem<int>> FreeZones { get; protected set; } = new ObservableCollection<SelectionItem<int>>();

        /// <summary>
        /// The custom sorters order the views of both lists, so items appended by the event
        /// handlers still show in order.
        /// </summary>
        public AreaEditorViewModel()
        {
            ((ListCollectionView)CollectionViewSource.GetDefaultView(Zones)).CustomSort = zoneSorter;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(FreeZones)).CustomSort = freeZoneSorter;

            // The async lambdas run as async void; Add and Remove catch their own errors, so none
            // escapes here.
            AddCommand = new RelayCommand(async (o) => await Add());
            RemoveCommand = new RelayCommand(async (o) => await Remove());
        }

        public IConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                // Clearing the area first empties both lists, so nothing from the old
                // configuration stays shown.
                SourceArea = null;

                if (configuration != null)
                {
                    // Handlers leave the old configuration so its events no longer change these
                    // lists.
                    configuration.ZoneAdded -= Configuration_ZoneAdded;
                    configuration.ZoneRemoved -= Configuration_ZoneRemoved;
                    configuration.ZoneToAreaAttached -= Configuration_ZoneToAreaAttached;
                }
                configuration = value;
                if (configuration != null)
                {
                    configuration.ZoneAdded += Configuration_ZoneAdded;
                    configuration.ZoneRemoved += Configuration_ZoneRemoved;
                    configuration.ZoneToAreaAttached += Configuration_ZoneToAreaAttached;
                }

                OnPropertyChanged(nameof(Configuration));
            }
        }

        public IArea SourceArea
        {
            get
            {
                return sourceArea;
            }
            set
            {
                Zones.Clear();
                FreeZones.Clear();

                sourceArea = value;

                if (sourceArea != null)
                {
                    Title = $"Редактирование области {sourceArea.Number}";

                    foreach (var zone in sourceArea.Zones)
                    {
                        Zones.Add(new SelectionItem<IZone> { Value = zone });
                    }
                    // Free numbers run From to From+Count-1 minus every zone number in the
                    // configuration, whatever its area; with From 1, Count 4 and zones 2 and 3,
                    // the list holds 1 and 4. Configuration must be non-null here or this throws
                    // NullReferenceException.
                    foreach (var zoneNumber in Enumerable.Range(Configuration.Setting.RangeZones.From, Configuration.Setting.RangeZones.Count).Except(Configuration.Zones.Select(z => z.Number)))
                    {
                        FreeZones.Add(new SelectionItem<int> { Value = zoneNumber });
                    }
                }

                OnPropertyChanged(nameof(SourceArea));
                OnPropertyChanged(nameof(Description));
                OnPropertyChanged(nameof(NumberStarts));
            }
        }

        public string Description
        {
            get
            {
                return SourceArea?.Description;
            }
            set
            {
                // The change goes to the configuration by area number, and the getter reads it
                // back from the area.
                if (SourceArea != null && !SourceArea.Description.Equals(value))
                {
                    Configuration?.SetAreaDescription(SourceArea.Number, value);
                    OnPropertyChanged(nameof(Description));
                }
            }
        }

        public string NumberStarts
        {
            get
            {
                return SourceArea?.NumberStarts.ToString() ?? string.Empty;
            }
            set
            {
                // Text that is not an integer, or equals the current count, is dropped and the
                // area keeps its value; no range check is made here.
                if (SourceArea != null && int.TryParse(value, out int numberStarts) && SourceArea.NumberStarts != numberStarts)
                {
                    Configuration?.SetAreaNumberStarts(SourceArea.Number, numberStarts);
                    OnPropertyChanged(nameof(NumberStarts));
                }
            }
        }

        private void Configuration_ZoneAdded(IZone zone)
        {
            if (SourceArea == null)
            {
                return;
            }
            // Only a zone of this area joins its list, but the number leaves the free list for any
            // area.
            if (zone.Area == SourceArea.Number)
            {
                Zones.Add(new SelectionItem<IZone> { Value = zone });
            }
            // An unlisted number gives null from FirstOrDefault, and Remove then does nothing.
            FreeZones.Remove(FreeZones.FirstOrDefault(i => i.Value == zone.Number));
        }

        private void Configuration_ZoneRemoved(IZone zone)
        {
            if (SourceArea == null)
            {
                return;
            }
            Zones.Remove(Zones.FirstOrDefault(i => i.Value.Number == zone.Number));
            // The number is free again whatever area held it.
            FreeZones.Add(new SelectionItem<int> { Value = zone.Number });
        }

        private void Configuration_ZoneToAreaAttached(IArea oldArea, IArea newArea, IZone zone)
        {
            if (SourceArea == null)
            {
                return;
            }
            // Moving a zone between areas leaves the free list alone because the number stays in
            // use.
            if (newArea.Number == SourceArea.Number)
            {
                Zones.Add(new SelectionItem<IZone> { Value = zone });
            }
            else if (oldArea.Number == SourceArea.Number)
            {
                Zones.Remove(Zones.FirstOrDefault(i => i.Value.Number == zone.Number));
            }
        }

        private async System.Threading.Tasks.Task Add()
        {
            if (Configuration == null || SourceArea == null)
            {
                return;
            }
            // ToArray copies the selection before the work starts, since the event handlers change
            // FreeZones while zones are added.
            var addedItems = FreeZones.Where(i => i.IsSelected).ToArray();
            if (addedItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy("Добавление зон...");
                // The additions run off the UI thread; OffBusy in finally runs on success and on
                // error.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in addedItems)
                    {
                        // New zones get the default delays from the settings and an empty
                        // description; an exception stops the loop, and zones already added stay.
                        Configuration.AddZone(SourceArea.Number, item.Value,
                            Configuration.Setting.ZoneSettings.DefaultExtinguishmentDelay,
                            Configuration.Setting.ZoneSettings.DefaultReductionDelay, "");
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Добавление зон", $"Ошибка при добавлении зон ({e.Message})", MessageBoxButton.OK);
            }
            finally { OffBusy(); }
        }

        private async System.Threading.Tasks.Task Remove()
        {
            if (Configuration == null || SourceArea == null)
            {
                return;
            }
            // Same snapshot as in Add, since removing zones changes Zones through the events.
            var removeItems = Zones.Where(i => i.IsSelected).ToArray();
            if (removeItems.Length == 0)
            {
                return;
            }

            try
            {
                OnBusy("Удаление зон...");
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in removeItems)
                    {
                        // Removal goes by zone number alone; the removal handler then returns the
                        // number to the free list.
                        Configuration.RemoveZone(item.Value.Number);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Удаление зон", $"Ошибка при удалении зон ({e.Message})", MessageBoxButton.OK);
            }
            finally { OffBusy(); }
        }
    }
}
