/*
 * Shows the zones of one area as a page of at most 50 rows and edits them through the
 * configuration. A fixed pool of row view models is built when a configuration is assigned;
 * freePositions holds the unused slot indices and itemPositions maps a zone number to its slot, so
 * rows are reused rather than replaced. The shared sync context feeds in the configuration, the
 * chosen area and the selected zone. Changing the area or page empties the pool (Reset) and fills
 * it with that page's zones (Update), and the configuration's events then keep the rows in step
 * with single additions, removals, moves and delay changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;

namespace ConfiguratorBKU3200D.ViewModels
{
    class ZonesViewModel: ItemViewerBaseViewModel
    {
        /// <summary>
        /// True once a configuration is assigned; the Configuration setter raises the change for
        /// this property.
        /// </summary>
        public bool IsEditable => Configuration != null;

        /// <summary>
        /// Both the page size and the pool size: one row view model exists per slot, so a page
        /// never shows more than 50 zones.
        /// </summary>
        protected const int itemOnPage = 50;
        /// <summary>
        /// Holds every pooled row, hidden ones included; a row without a zone has IsVisible false
        /// instead of being removed.
        /// </summary>
        public ObservableCollection<IBuilderZoneItem> Items { get; protected set; } = new ObservableCollection<IBuilderZoneItem>();
        protected BuilderZoneSorter sorter = new BuilderZoneSorter();

        protected SyncBuilderContext syncContext;
        /// <summary>
        /// Swapping the context moves the PropertyChanged subscription from the old context to the
        /// new one, so only one context drives this view. The new context's current values are not
        /// copied here; they arrive only when it next reports a change.
        /// </summary>
        public SyncBuilderContext SyncContext
        {
            get => syncContext;
            set
            {
                if (syncContext != null)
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

        /// <summary>
        /// Mirrors the shared context: a new configuration rebuilds the pool, a new area reloads
        /// the page, and a new selected zone moves the highlight. Other property names are ignored.
        /// </summary>
        private void SyncContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Configuration")
            {
                Configuration = SyncContext.Configuration;
                return;
            }
            if (e.PropertyName == "SelectedArea")
            {
                SourceArea = SyncContext.SelectedArea;
                return;
            }
            if (e.PropertyName == "SelectedZone")
            {
                SelectedZone = SyncContext.SelectedZone;
            }
        }

        protected IConfiguration configuration;
        /// <summary>
        /// Slot-indexed pool; items[i] is the same object that sits somewhere in Items, so setting
        /// its properties changes the shown row.
        /// </summary>
        protected BuilderZoneItemViewModel[] items = new BuilderZoneItemViewModel[itemOnPage];
        /// <summary>
        /// A SortedSet, so AddItem always takes the lowest free slot.
        /// </summary>
        protected SortedSet<int> freePositions = new SortedSet<int>();
        /// <summary>
        /// Maps zone number to slot index, only for zones shown on the current page.
        /// </summary>
        protected Dictionary<int, int> itemPositions = new Dictionary<int, int>();

        protected IArea sourceArea;

        protected IZone selectedZone;

        public ICommand SetAreaCommand { get; protected set; }
        public ICommand SetReductionDelayCommand { get; protected set; }
        public ICommand SetExtinquishmentDelayCommand { get; protected set; }
        public ICommand StepOnCommand { get; protected set; }

        protected int currentPage  = 1;
        /// <summary>
        /// Every assignment clamps to 1..totalPage and reloads the page, even if the number is
        /// unchanged. With 3 pages, stepping by "1" on page 3 gives 4, which is clamped back to 3,
        /// and page 3 is reloaded.
        /// </summary>
        protected int CurrentPage { 
            get => currentPage;
            set
            {
                currentPage = value;
                if (currentPage < 1) currentPage = 1;
                if (currentPage > totalPage) currentPage = totalPage;
                Reset();
                Update();
                OnPropertyChanged(nameof(PageInfo));
            }
        }

        protected int totalPage = 1;
        /// <summary>
        /// Kept at least 1, so an area with no zones still has page 1. When the count drops to or
        /// below the current page, assigning CurrentPage reloads the last page: going from 3 pages
        /// to 2 while on page 3 moves the view to page 2.
        /// </summary>
        protected int TotalPage
        {
            get => totalPage;
            set
            {
                if (totalPage != value)
                {
                    totalPage = value;
                    if (totalPage < 1) totalPage = 1;
                    if (CurrentPage >= totalPage) CurrentPage = totalPage;
                    OnPropertyChanged(nameof(PageInfo));
                }
            }
        }


        /// <summary>
        /// Sorts the default view of Items with the shared sorter and wires the commands. Most
        /// commands take either one row or a collection of rows; from a collection only visible
        /// rows are used, so hidden pool rows are not passed on.
        /// </summary>
        public ZonesViewModel():base()
        {
            (CollectionViewSource.GetDefaultView(Items) as ListCollectionView).CustomSort = sorter;
            RemoveCommand = new RelayCommand(o => 
            {
                if(o is IBuilderZoneItem) Remove(new[] { o as IBuilderZoneItem });
                else Remove((o as IEnumerable<IBuilderZoneItem>).Where(i => i.IsVisible));
            });
            SetDescriptionCommand = new RelayCommand(o => 
            {
                if (o is IBuilderZoneItem) SetDescription(new[] { o as IBuilderZoneItem });
                else SetDescription((o as IEnumerable<IBuilderZoneItem>).Where(i => i.IsVisible));
            });
            SetAreaCommand = new RelayCommand(o => 
            {
                if(o is IBuilderZoneItem) SetArea(new[] { o as IBuilderZoneItem });
                else SetArea((o as IEnumerable<IBuilderZoneItem>).Where(i => i.IsVisible));
            });
            SetExtinquishmentDelayCommand = new RelayCommand(o =>
            {
                if(o is IBuilderZoneItem) SetExtinquishmentDelay(new[] { o as IBuilderZoneItem });
                else SetExtinquishmentDelay((o as IEnumerable<IBuilderZoneItem>).Where(i => i.IsVisible));
            });
            SetReductionDelayCommand = new RelayCommand(o =>
            {
                if(o is IBuilderZoneItem) SetReductionDelay(new[] { o as IBuilderZoneItem });
                else SetReductionDelay((o as IEnumerable<IBuilderZoneItem>).Where(i => i.IsVisible));
            });
            SetCurrent = new RelayCommand(o =>
            {
                // Sets the selection on the shared context, not here; SelectedZone follows through
                // SyncContext_PropertyChanged when the context reports the change. Without a
                // configuration the selection becomes null.
                SyncContext.SelectedZone = Configuration?.GetZone((o as IBuilderZoneItem).Number);
            });
            EditCommand = new RelayCommand(o => Edit(o as IBuilderZoneItem));
            AddCommand = new RelayCommand(o => Add());
            // The parameter is a signed step as text, for example "-1" for the previous page; the
            // CurrentPage setter clamps the result.
            StepOnCommand = new RelayCommand(o => CurrentPage += int.Parse(o as string));
        }

        /// <summary>
        /// Lets the user pick a target area and moves each selected zone into it. OffBusy is in
        /// finally, so it also runs when the dialog is cancelled before OnBusy was called.
        /// </summary>
        public async void SetArea(IEnumerable<IBuilderZoneItem> selectedItems)
        {
            if (selectedItems.FirstOrDefault() == null) return;
            try
            {
                // From = 1 and To = 8 give ids 1..8.
                var areas = Enumerable.Range(Configuration.Setting.RangeAreas.From, Configuration.Setting.RangeAreas.To - Configuration.Setting.RangeAreas.From + 1)
                    .Select(areaId => 
                    {
                        // Existing areas get a named label; other ids show just the number.
                        var isExist = Configuration.ContainsArea(areaId);
                        return new { Id = areaId, IsExist = isExist, Name = isExist?$"Область {areaId}":$"{areaId}" };
                    }).OrderBy(i => i.Id).OrderByDescending(i => i.IsExist);
                // OrderBy is stable, so the later OrderByDescending puts existing areas first
                // while keeping each group by id: with ids 1..4 and areas 2 and 4 existing, the
                // order is 2, 4, 1, 3, and area 2 is preselected.
                var requestAreaResult = CommonFunction.RequestChooseItem("Выбор области", "Выберете область:", areas, areas.FirstOrDefault());
                if (!requestAreaResult.Item1) return;
                // The numbers are taken first: each move raises ZoneToAreaAttached on the UI
                // thread, which can refill the pooled rows with other zones.
                var numbers = selectedItems.Select(i => i.Number).ToArray();
                OnBusy("Подождите");
                // The configuration changes run off the UI thread; the configuration raises its
                // events through the dispatcher, so the handlers update the pooled items there.
                await Task.Run(() =>
                {
                    // A missing area is created before the loop, so each attach call names an area
                    // that is already in the configuration.
                    if (!requestAreaResult.Item2.IsExist) Configuration.AddArea(requestAreaResult.Item2.Id, 1, "");
                    foreach(var number in numbers)
                    {
                        Configuration.AttachZoneToArea(number, requestAreaResult.Item2.Id);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение области зон", "Ошибка при изменении области зон (" + e.Message + ")", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// The chosen value is passed to SetZoneReductionDelay without a zone number, so the
        /// selection only decides whether the dialog opens and is not iterated. The dialog gets the
        /// setting's To and From values and the default delay.
        /// </summary>
        public void SetReductionDelay(IEnumerable<IBuilderZoneItem> selectedItems)
        {
            if (selectedItems.FirstOrDefault() == null || Configuration == null) return;
            try
            {
                var delayRequestResult = CommonFunction.RequestInputInteger("Изменение времени задержки", "Введите значение времени уменьшения задержки", Configuration.Setting.ZoneSettings.ReductionDelay.To, Configuration.Setting.ZoneSettings.ReductionDelay.From, Configuration.Setting.ZoneSettings.DefaultReductionDelay);
                if (delayRequestResult.Item1) Configuration.SetZoneReductionDelay(delayRequestResult.Item2);
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение времени задержки", "Ошибка при изменении времени задержки (" + e.Message + ")", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Asks once for a delay and writes it to each selected zone by number; the rows are
        /// refreshed by ZoneExtinguishmentDelayChanged, not by this method.
        /// </summary>
        public void SetExtinquishmentDelay(IEnumerable<IBuilderZoneItem> selectedItems)
        {
            if (selectedItems.FirstOrDefault() == null || Configuration == null) return;
            try
            {
                var delayRequestResult = CommonFunction.RequestInputInteger("Время задержки", "Введите значение времени задержки", Configuration.Setting.ZoneSettings.ExtinguishmentDelay.To, Configuration.Setting.ZoneSettings.ExtinguishmentDelay.From, Configuration.Setting.ZoneSettings.DefaultExtinguishmentDelay);
                if (delayRequestResult.Item1)
                {
                    foreach (var selectedItem in selectedItems) Configuration.SetZoneExtinguishmentDelay(selectedItem.Number, delayRequestResult.Item2);
                }
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение времени задержки", "Ошибка при изменении времени задержки (" + e.Message + ")", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// Only a No answer cancels; any other result of the confirmation goes on to removal. The
        /// error message, if any, is shown after the worker task finishes, and OffBusy in finally
        /// clears the busy state in both cases.
        /// </summary>
        public async void Remove(IEnumerable<IBuilderZoneItem> selectedItems)
        {
            if (selectedItems.FirstOrDefault() == null) return;
            // The whole selection is removed after a single confirmation. Each removal raises
            // ZoneRemoved, which frees that zone's slot and can refill the page with other zones,
            // so the numbers are taken first.
            if (MessageBoxWindow.Show("Удаление устройств", "Удалить выбранные устройства", MessageBoxButton.YesNo) == MessageBoxResult.No) return;
            var numbers = selectedItems.Select(i => i.Number).ToArray();
            try {
                OnBusy("Подождите");
                // Removals run off the UI thread in order; the loop stops at the first number that
                // throws, so zones before it stay removed and the rest are kept.
                await Task.Run(() =>
                {
                    foreach (var number in numbers)
                    {
                        Configuration.RemoveZone(number);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", e.Message, MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// One description is entered and written to every selected zone; the dialog gets the
        /// setting's DescriptionLenght and an empty starting text.
        /// </summary>
        public void SetDescription(IEnumerable<IBuilderZoneItem> selectedItems)
        {
            if (selectedItems.FirstOrDefault() == null) return;
            try
            {
                var descriptionRequestResult = CommonFunction.RequestInputText("Ввод описания", "Введите описание:", Configuration.Setting.DescriptionLenght, "");
                if (descriptionRequestResult.Item1)
                {
                    foreach (var item in selectedItems) Configuration.SetZoneDescription(item.Number, descriptionRequestResult.Item2);
                }
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение описания", "Ошибка при изменении описания (" + e.Message + ")", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Text such as " [2 из 3] " for page 2 of 3 while an area is chosen; empty without one.
        /// </summary>
        public string PageInfo
        {
            get
            {
                if (SourceArea != null) return $" [{CurrentPage} из {TotalPage}] ";
                return "";
            }
        }

        /// <summary>
        /// Opens the zone editor by zone number, so only the row's Number is used.
        /// </summary>
        public void Edit(IBuilderZoneItem item)
        {
            Editors.OpenZoneEditor(item.Number);
        }

        /// <summary>
        /// Opens the editor of the current area; nothing happens without a chosen area or when
        /// Editors is null.
        /// </summary>
        public void Add()
        {
            if (SourceArea != null) Editors?.OpenAreaEditor(SourceArea);
        }

        /// <summary>
        /// The selection is cleared before the area changes, while itemPositions still maps the old
        /// page, so the highlighted row is switched off. Reset and Update then refill the pool from
        /// the new area at the current page number, which is not set back to 1.
        /// </summary>
        public IArea SourceArea
        {
            get => sourceArea;
            set
            {
                if (sourceArea == value) return;
                SelectedZone = null;
                sourceArea = value;
                OnPropertyChanged(nameof(SourceArea));
                Reset();
                Update();
            }
        }

        /// <summary>
        /// The highlight follows the zone only while it is on the current page: the old row is
        /// cleared and the new one set through itemPositions. A zone on another page is stored
        /// without a row; AddItem marks it when its page is loaded.
        /// </summary>
        public IZone SelectedZone
        {
            get => selectedZone;
            set
            {
                if (selectedZone == value) return;
                if (selectedZone != null && itemPositions.ContainsKey(selectedZone.Number))
                    items[itemPositions[selectedZone.Number]].IsSelected = false;
                selectedZone = value;
                OnPropertyChanged(nameof(SelectedZone));
                if (selectedZone != null && itemPositions.ContainsKey(selectedZone.Number))
                    items[itemPositions[selectedZone.Number]].IsSelected = true;
            }
        }

        /// <summary>
        /// Any assignment, even of the same configuration, drops area, selection and rows; for a
        /// non-null value it then builds itemOnPage new hidden rows with every slot free. Items is
        /// cleared first so the new pool does not sit beside the old rows, and the event handlers
        /// move from the old configuration to the new one.
        /// </summary>
        public override IConfiguration Configuration
        {
            get => configuration;
            set
            {
                SourceArea = null;
                SelectedZone = null;
                freePositions.Clear();
                itemPositions.Clear();
                Items.Clear();
                if (configuration != null)
                {
                    configuration.ZoneAdded -= ZoneAdded;
                    configuration.ZoneRemoved -= ZoneRemoved;
                    configuration.AreaRemoved -= AreaRemoved;
                    configuration.ZoneToAreaAttached -= ZoneToAreaAttached;
                    configuration.ZoneExtinguishmentDelayChanged -= ZoneExtinguishmentDelayChanged;
                    configuration.ZoneReductionDelayChanged -= ZoneReductionDelayChanged;
                }
                configuration = value;
                if (configuration != null)
                {
                    for (int i = 0; i < itemOnPage; i++)
                    {
                        var itemModel = new BuilderZoneItemViewModel() { IsVisible = false };
                        items[i] = itemModel;
                        freePositions.Add(i);
                        Items.Add(itemModel);
                    }
                    Configuration.ZoneAdded += ZoneAdded;
                    Configuration.ZoneRemoved += ZoneRemoved;
                    Configuration.AreaRemoved += AreaRemoved;
                    configuration.ZoneToAreaAttached += ZoneToAreaAttached;
                    Configuration.ZoneExtinguishmentDelayChanged += ZoneExtinguishmentDelayChanged;
                    Configuration.ZoneReductionDelayChanged += ZoneReductionDelayChanged;
                }
                OnPropertyChanged(nameof(Configuration));
                OnPropertyChanged(nameof(IsEditable));
            }
        }

        /// <summary>
        /// Updates a row only when the zone is on the current page; zones elsewhere get their
        /// delays read when their page is loaded.
        /// </summary>
        private void ZoneReductionDelayChanged(int number, int value)
        {
            if (itemPositions.ContainsKey(number)) items[itemPositions[number]].ReductionDelay = value;
        }

        private void ZoneExtinguishmentDelayChanged(int number, int value)
        {
            if(itemPositions.ContainsKey(number)) items[itemPositions[number]].ExtinguishmentDelay = value;
        }

        #region Control for change area

        /// <summary>
        /// Clears SourceArea when the shown area is deleted; areas are compared by number.
        /// </summary>
        private void AreaRemoved(IArea area) { if (SourceArea != null && SourceArea.Number == area.Number) SourceArea = null; }
        /// <summary>
        /// Clears the selection first when it is the removed zone, then frees the zone's row if
        /// shown.
        /// </summary>
        private void ZoneRemoved(IZone zone)
        {
            if(SelectedZone != null)
            {
                if (SelectedZone.Number.Equals(zone.Number)) SelectedZone = null;
            }
            RemoveItem(zone.Number);
        }
        /// <summary>
        /// Only moves that touch the shown area matter: leaving it frees the zone's row, entering
        /// it adds the zone like a new one. Moves between two other areas are ignored.
        /// </summary>
        private void ZoneToAreaAttached(IArea oldArea, IArea newArea, IZone zone)
        {
            if (Configuration == null || SourceArea == null) return;
            if(oldArea.Number == SourceArea.Number && newArea.Number != SourceArea.Number)
            {
                RemoveItem(zone.Number);
                return;
            }
            if(SourceArea.Number == newArea.Number)
            {
                ZoneAdded(zone);
            }
        }

        /// <summary>
        /// Returns the slot to freePositions and blanks the row; the freed slot is not refilled
        /// from the next page. The page count is recomputed in every case, even for a zone that was
        /// not shown: 101 zones give ceil(101/50) = 3 pages.
        /// </summary>
        private void RemoveItem(int number)
        {
            if (itemPositions.ContainsKey(number))
            {
                var pos = itemPositions[number];
                freePositions.Add(pos);
                itemPositions.Remove(number);
                items[pos].Number = 0;
                items[pos].IsVisible = false;
                items[pos].IsSelected = false;
            }

            TotalPage = (int)Math.Ceiling((SourceArea?.CountZones ?? 0) / (double)itemOnPage);
        }

        /// <summary>
        /// The new zone takes the lowest free slot regardless of order, so the visible rows are
        /// sorted again afterwards.
        /// </summary>
        private void ZoneAdded(IZone zone)
        {
            AddItem(zone);
            SortData();
        }

        /// <summary>
        /// Fills the lowest free slot with the zone's number and delays. With all 50 slots used the
        /// zone gets no row, yet the page count still grows: 50 zones shown plus one added makes
        /// CountZones 51, so TotalPage becomes 2.
        /// </summary>
        private void AddItem(IZone zone)
        {
            if (SourceArea == null) return;
            if (freePositions.Count > 0)
            {
                var position = freePositions.First();
                freePositions.Remove(position);
                itemPositions[zone.Number] = position;
                var item = items[position];
                item.Number = zone.Number;
                item.ReductionDelay = zone.ReductionDelay;
                item.ExtinguishmentDelay = zone.ExtinguishmentDelay;
                item.IsVisible = true;
                // Restores the highlight when the selected zone's page is loaded.
                if (SelectedZone != null && item.Number == SelectedZone.Number) item.IsSelected = true;
            }

            TotalPage = (int)Math.Ceiling((SourceArea?.CountZones ?? 0) / (double)itemOnPage);
        }

        /// <summary>
        /// Loads the current page's slice of the area's zones: page 3 skips 100 zones and takes up
        /// to 50. Both callers run Reset first, so every slot is free when the slice is added.
        /// </summary>
        private void Update()
        {
            if (SourceArea== null || Configuration == null) return;
            foreach (var z in (SourceArea?.Zones.Skip((CurrentPage - 1) * itemOnPage).Take(itemOnPage)))
            {
                AddItem(z);
            }
            SortData();
        }

        private void Reset()
        {
            if (SourceArea == null || Configuration == null) return;
            // ToArray snapshots the visible rows because RemoveItem changes them during the loop;
            // each RemoveItem also returns its slot to freePositions and recounts pages.
            foreach (var i in items.Where(i => i.IsVisible).ToArray()) RemoveItem(i.Number);
            itemPositions.Clear();
            // A second pass hides every row and clears its number, including rows that were not in
            // itemPositions.
            foreach(var i in items)
            {
                i.IsVisible = false;
                i.IsSelected = false;
                i.Number = 0;
            }
        }

        /// <summary>
        /// Reorders the underlying collection, not only the view: rows are sorted with the same
        /// sorter and each visible one is moved to its index in that order. Moving stops at the
        /// first hidden row in sorted order, so hidden rows keep whatever positions remain.
        /// </summary>
        private void SortData()
        {
            if (SourceArea == null || Configuration == null) return;
            var sortedItems = Items.OrderBy(i => i, sorter).ToArray();
            for (int i = 0; i < sortedItems.Length && sortedItems[i].IsVisible; i++) Items.Move(Items.IndexOf(sortedItems[i]), i);
        }
        #endregion
    }
}
