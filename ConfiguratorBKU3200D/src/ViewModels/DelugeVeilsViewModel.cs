/*
 * Presents a configuration's deluge veils as a fixed list of slots, one for each number in the
 * configured range, and hides each slot until a veil with that number exists. A shared sync
 * context pushes configuration, selected veil and selected zone changes in through
 * PropertyChanged. Those changes are applied to the slot flags IsSelected and IsSelectedAsSlave.
 * Once a configuration is set, its events (veil added or removed, attach, detach, zone removed)
 * keep the slots in step. Commands accept one item or a collection, keep only visible items from a
 * collection, and call the configuration, showing any error in a message box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.ViewModels;


namespace ConfiguratorBKU3200D.ViewModels
{
    class DelugeVeilsViewModel : ItemViewerBaseViewModel
    {
        #region Fields
        protected SyncBuilderContext syncContext;
        protected IConfiguration configuration;
        protected BuilderItemSorter sorter = new BuilderItemSorter();
        /// <summary>
        /// Slots keyed by veil number; they are the same objects held in Items. The indexer throws
        /// KeyNotFoundException for any number outside the configured range.
        /// </summary>
        protected Dictionary<int,BuilderDelugeVeilItemViewModel> items=new Dictionary<int, BuilderDelugeVeilItemViewModel>();
        protected IZone sourceZone;
        protected IDelugeVeil selectedDelugeVeil;
        #endregion
        #region Properties
        /// <summary>
        /// Holds every slot, hidden ones included; SortData changes only the order, never the
        /// membership.
        /// </summary>
        public ObservableCollection<IBuilderDelugeVeilItem> Items { get; protected set; }=new ObservableCollection<IBuilderDelugeVeilItem>();
        public bool IsEditable => Configuration!=null;
        public SyncBuilderContext SyncContext
        {
            get { return syncContext; }
            // Moves the subscription from the old context to the new one, so values pushed by a
            // replaced context no longer reach this view model.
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
            // Each watched context property is copied into the matching local property, whose
            // setter then updates the slot flags.
            switch (e.PropertyName)
            {
                case nameof(SyncContext.Configuration):
                    Configuration = SyncContext.Configuration;
                break;
                case nameof(SyncContext.SelectedDelugeVeil):
                    SelectedDelugeVeil = SyncContext.SelectedDelugeVeil;
                break;
                case nameof(SyncContext.SelectedZone):
                    SourceZone = SyncContext.SelectedZone;
                break;
            }
        }
        public override IConfiguration Configuration
        {
            get { return configuration; }
            // Resetting SourceZone and SelectedDelugeVeil must come before the dictionary is
            // cleared, because their setters look up the old slots by number to clear their flags.
            set
            {
                SourceZone = null;
                SelectedDelugeVeil = null;

                items.Clear();
                Items.Clear();

                // Unhooks the old configuration so its events stop touching slots that no longer
                // exist.
                if (configuration != null)
                {
                    configuration.DelugeVeilAdded -= DelugeVeilAdded;
                    configuration.DelugeVeilRemoved -= DelugeVeilRemoved;
                    configuration.ZoneRemoved -= ZoneRemoved;
                    configuration.DelugeVeilToZoneAttached -= ZoneDelugeVeilAdded;
                    configuration.DelugeVeilToZoneDetached -= ZoneDelugeVeilRemoved;
                }

                configuration = value;

                if (configuration != null)
                {
                    // Slots are built for the inclusive range: From 1 and To 4 gives
                    // Enumerable.Range(1, 4), which creates slots 1, 2, 3 and 4. To equal to From
                    // - 1 gives no slots, and a smaller To gives a negative count, which
                    // Enumerable.Range rejects.
                    var from = configuration.Setting.RangeDelugeVeils.From;
                    var to = configuration.Setting.RangeDelugeVeils.To;

                    // заполняем пустыми "парашами"
                    foreach (int i in Enumerable.Range(from, to - from + 1))
                    {
                        BuilderDelugeVeilItemViewModel model = new BuilderDelugeVeilItemViewModel { IsVisible = false };
                        items[i] = model;
                        Items.Add(model);
                    }

                    // Existing veils are replayed through the same handler used for live
                    // additions, so their slots become visible and sorted before events are
                    // hooked.
                    foreach (var delugeVeil in Configuration.DelugeVeils)
                    {
                        DelugeVeilAdded(delugeVeil);
                    }

                    // Handlers are attached only after the slots are filled, so any event finds
                    // its slot already in the dictionary.
                    configuration.DelugeVeilAdded += DelugeVeilAdded;
                    configuration.DelugeVeilRemoved += DelugeVeilRemoved;
                    configuration.ZoneRemoved += ZoneRemoved;
                    configuration.DelugeVeilToZoneAttached += ZoneDelugeVeilAdded;
                    configuration.DelugeVeilToZoneDetached += ZoneDelugeVeilRemoved;
                }

                OnPropertyChanged(nameof(Configuration));
                OnPropertyChanged(nameof(IsEditable));
            }
        }

        public IZone SourceZone
        {
            get { return sourceZone; }
            // There is no equality check: the old zone's slots are cleared and the new zone's
            // slots are flagged, so assigning the same zone again simply re-applies the flags.
            set
            {
                if (sourceZone != null)
                {
                    foreach (var d in sourceZone.DelugeVeils)
                    {
                        items[d.Number].IsSelectedAsSlave = false;
                    }
                }

                sourceZone = value;
                OnPropertyChanged(nameof(SourceZone));

                if (sourceZone != null)
                {
                    foreach (var d in sourceZone.DelugeVeils)
                    {
                        items[d.Number].IsSelectedAsSlave = true;
                    }
                }
            }
        }
        public IDelugeVeil SelectedDelugeVeil
        {
            get { return selectedDelugeVeil; }
            set
            {
                // The comparison is reference equality on the interface, so a different object
                // with the same number still counts as a change.
                if (selectedDelugeVeil == value)
                {
                    return;
                }

                if (selectedDelugeVeil != null)
                {
                    items[selectedDelugeVeil.Number].IsSelected = false;
                }

                selectedDelugeVeil = value;
                OnPropertyChanged(nameof(SelectedDelugeVeil));

                if (selectedDelugeVeil != null)
                {
                    items[selectedDelugeVeil.Number].IsSelected = true;
                }
            }
        }
        #endregion
        #region Command
        public ICommand BindToZoneCommand { get; protected set; }
        public ICommand UnBindToZoneCommand { get; protected set; }
        #endregion

        public DelugeVeilsViewModel()
        {
            // The parameter must be either a single item or a sequence of items. For a sequence,
            // only visible slots are passed on, so hidden placeholders are ignored.
            RemoveCommand = new RelayCommand(o => {
                if (o is IBuilderDelugeVeilItem)
                {
                    Remove(new[] { o as IBuilderDelugeVeilItem });
                }
                else
                {
                    Remove((o as IEnumerable<IBuilderDelugeVeilItem>).Where(i => i.IsVisible));
                }
            });
            SetDescriptionCommand = new RelayCommand(o => {
                if (o is IBuilderDelugeVeilItem)
                {
                    SetDescription(new[] { o as IBuilderDelugeVeilItem });
                }
                else
                {
                    SetDescription((o as IEnumerable<IBuilderDelugeVeilItem>).Where(i => i.IsVisible));
                }
            });

            BindToZoneCommand = new RelayCommand(o => {
                if (o is IBuilderDelugeVeilItem)
                {
                    BindToZone(new[] { o as IBuilderDelugeVeilItem });
                }
                else
                {
                    BindToZone((o as IEnumerable<IBuilderDelugeVeilItem>).Where(i => i.IsVisible));
                }

                    });
            UnBindToZoneCommand = new RelayCommand(o => {
                if (o is IBuilderDelugeVeilItem)
                {
                    UnBindToZone(new[] { o as IBuilderDelugeVeilItem });
                }
                else
                {
                    UnBindToZone((o as IEnumerable<IBuilderDelugeVeilItem>).Where(i => i.IsVisible));
                }
            });
            // Selection is written to the sync context rather than to SelectedDelugeVeil, and it
            // returns here through SyncContext_PropertyChanged. This requires SyncContext to be
            // set. Without a configuration, the selection is cleared.
            SetCurrent = new RelayCommand(o => SyncContext.SelectedDelugeVeil = Configuration?.GetDelugeVeil((o as IBuilderDelugeVeilItem).Number));
            EditCommand = new RelayCommand(o => Edit(o as IBuilderDelugeVeilItem));
            AddCommand = new RelayCommand(o => Add());   
        }

        /// <summary>
        /// Zones are matched by number, not by reference, and only attach or detach events for the
        /// zone now shown change a slot's flag.
        /// </summary>
        private void ZoneDelugeVeilRemoved(IZone zone, IDelugeVeil delugeVeil)
        {
            if (SourceZone!= null && SourceZone.Number == zone.Number)
            {
                items[delugeVeil.Number].IsSelectedAsSlave = false;
            }
        }

        private void ZoneDelugeVeilAdded(IZone zone, IDelugeVeil delugeVeil)
        {
            if (SourceZone != null && SourceZone.Number == zone.Number)
            {
                items[delugeVeil.Number].IsSelectedAsSlave = true;
            }
        }

        /// <summary>
        /// Example: Items [A hidden, B, C] sorts to [B, C, A]; B moves to index 0 and C to index 1,
        /// giving [B, C, A]. The loop stops at the first hidden item in the sorted array, so only
        /// the leading visible run is placed, and hidden slots keep whatever positions the moves
        /// leave them in.
        /// </summary>
        protected void SortData()
        {
            var sortedItems = Items.OrderBy(i => i, sorter).ToArray();
            for (int j = 0; j < sortedItems.Length && sortedItems[j].IsVisible; j++)
            {
                var iv = sortedItems[j];
                Items.Move(Items.IndexOf(iv), j);
            }
        }
        /// <summary>
        /// When the zone being shown is deleted, SourceZone is cleared, which also resets its
        /// slots' slave flags.
        /// </summary>
        private void ZoneRemoved(IZone zone)
        {
            if (SourceZone != null && SourceZone.Number == zone.Number)
            {
                SourceZone = null;
            }
        }
        /// <summary>
        /// The slot is hidden, not removed, so a later veil with the same number reuses it.
        /// </summary>
        private void DelugeVeilRemoved(IDelugeVeil delugeVeil)
        {
            if (SelectedDelugeVeil!=null)
            {
                if (SelectedDelugeVeil.Number.Equals(delugeVeil.Number))
                {
                    SelectedDelugeVeil = null;
                }
            }

            items[delugeVeil.Number].IsVisible = false;
        }
        private void DelugeVeilAdded(IDelugeVeil delugeVeil)
        {
            // The slot takes the veil's number on first use. The list is re-sorted after every
            // addition, so replaying N veils sorts N times.
            var item = items[delugeVeil.Number];
            item.Number = delugeVeil.Number;
            item.IsVisible = true;

            SortData();
        }
        /// <summary>
        /// An empty selection returns silently. Only slots not already flagged as slaves are
        /// attached, and this method never sets the flag itself; the attach event handler sets it.
        /// An exception stops the loop, but attachments already made remain.
        /// </summary>
        public void BindToZone(IEnumerable<IBuilderDelugeVeilItem> selectedItems)
        {
            // проверка
            if (Configuration == null||selectedItems.FirstOrDefault()==null)
            {
                return;
            }

            if(SourceZone == null)
            {
                MessageBoxWindow.Show("Ошибка", "Выберете зону", MessageBoxButton.OK);
                return;
            }

            try
            {
                foreach (var i in selectedItems)
                {
                    var slot = items[i.Number];
                    if (!slot.IsSelectedAsSlave)
                    {
                        Configuration.AttachDelugeVeilToZone(SourceZone.Number, slot.Number);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Ошибка", ex.Message + ")", MessageBoxButton.OK);
            }
        }

        /// <summary>
        /// This mirrors BindToZone: only slots flagged as slaves of the current zone are detached,
        /// and the flags change through the detach event handler.
        /// </summary>
        public void UnBindToZone(IEnumerable<IBuilderDelugeVeilItem> selectedItems)
        {
            // проверка
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            if (SourceZone == null)
            {
                MessageBoxWindow.Show("Ошибка", "Выберете зону", MessageBoxButton.OK);
                return;
            }

            try
            {
                foreach (var i in selectedItems)
                {
                    var slot = items[i.Number];
                    if (slot.IsSelectedAsSlave)
                    {
                        Configuration.DetachDelugeVeilToZone(SourceZone.Number, slot.Number);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Ошибка", ex.Message + ")", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Only an explicit No cancels; any other result goes ahead. The removals run on a thread
        /// pool thread. Any exception is rethrown at the await and shown, and OffBusy in the
        /// finally block always ends the busy state started by OnBusy.
        /// </summary>
        public async void Remove(IEnumerable<IBuilderDelugeVeilItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            if (MessageBoxWindow.Show("Удаление устройств", $"Удалить выбранные устройства", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            try
            {
                OnBusy("Подождите");

                await Task.Run(() =>
                {
                    foreach (var i in selectedItems)
                    {
                        Configuration.RemoveDelugeVeil(i.Number);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Ошибка", ex.Message, MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }                        
        }

        /// <summary>
        /// Item1 of the result tells whether input was confirmed, and Item2 holds the text, limited
        /// to the configured description length. The same text is written to every selected veil.
        /// </summary>
        public void SetDescription(IEnumerable<IBuilderDelugeVeilItem> selectedItems)
        {
            // проверка
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            try
            {
                var input = Utils.CommonFunction.RequestInputText("Ввод описания", "Введите описание:", Configuration.Setting.DescriptionLenght, string.Empty);

                if (input.Item1)
                {
                    foreach (var i in selectedItems)
                    {
                        Configuration.SetDelugeVeilDescription(i.Number, input.Item2);                        
                    }
                }                   
            }
            catch (Exception ex)
            {
                MessageBoxWindow.Show("Изменение описания", $"Ошибка при изменении описания (" + ex.Message + ")", MessageBoxButton.OK);                
            }
        }

        public void Edit(IBuilderDelugeVeilItem item)
        {
            // Nothing happens when no editor service is assigned.
            Editors?.OpenDelugeVeilEditor(item.Number);
        }

        public void Add()
        {
            // The master editor opens only when a configuration is loaded.
            if (Configuration != null)
            {
                Editors.OpenMasterDelugeVeilEditor();
            }
        }
    }
}
