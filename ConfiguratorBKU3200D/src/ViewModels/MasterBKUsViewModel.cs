/*
 * Shows the master (non-slave) BKUs of a configuration as a fixed grid of slots keyed by BKU
 * number, and follows the configuration and selection held in a shared SyncBuilderContext. Setting
 * Configuration rebuilds one hidden slot for each number in a range taken from the settings. It
 * then fills the slots of existing BKUs and subscribes to the configuration's add and remove
 * events, which keep slots filled and visible ones sorted. The copy, remove and description
 * commands act only on the configuration; slot contents change only in the BKUAdded and BKURemoved
 * handlers and in selection. SyncContext must be set before SetCurrent runs.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    class MasterBKUsViewModel : ItemViewerBaseViewModel
    {
        protected SyncBuilderContext syncContext;
        protected IConfiguration configuration;
        protected IBKU selectedMasterBKU;
        protected BuilderDeviceSorter sorter = new BuilderDeviceSorter();
        protected Dictionary<int, DeviceControlViewModel> items = new Dictionary<int, DeviceControlViewModel>();
        public ObservableCollection<IBuilderDeviceItem> Items { get; protected set; }
        public bool IsEditable { get { return Configuration != null; } }

        public SyncBuilderContext SyncContext
        {
            get => syncContext;
            // The handler is detached from the old context before the swap, so a replaced context
            // no longer drives this view model. Assigning the same context again still leaves a
            // single subscription, because the -= is followed by the +=.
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
        /// Only the "Configuration" and "SelectedMainBKU" changes are mirrored; other property
        /// names are ignored.
        /// </summary>
        void SyncContext_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Configuration")
            {
                Configuration = SyncContext.Configuration;
                return;
            }
            if (e.PropertyName == "SelectedMainBKU")
            {
                SelectedMasterBKU = SyncContext.SelectedMainBKU;
                return;
            }
        }

        public override IConfiguration Configuration
        {
            get => configuration;
            set
            {
                // Selection is cleared while the old slots still exist, because the
                // SelectedMasterBKU setter indexes items by the old BKU number. Clearing items
                // first would make that lookup throw.
                SelectedMasterBKU = null;
                items.Clear();
                Items.Clear();
                if (configuration != null)
                {
                    configuration.BKUAdded -= BKUAdded;
                    configuration.BKURemoved -= BKURemoved;
                }

                configuration = value;
                if (configuration != null)
                {
                    // Slots start at the smallest From and span the largest Count. For example,
                    // settings with From 1 Count 32 and From 1 Count 16 give slots 1..32. Min and
                    // Max throw if BKUSettings is empty.
                    int minNumber = configuration.Setting.BKUSettings.Select(i => i.RangeBKUs.From).Min();
                    int maxItem = configuration.Setting.BKUSettings.Select(i => i.RangeBKUs.Count).Max();
                    foreach (int i in Enumerable.Range(minNumber, maxItem))
                    {
                        var item = new DeviceControlViewModel() { Address = null, Image = null, IsVisible = false };
                        items[i] = item;
                        Items.Add(item);
                    }

                    // Existing BKUs are replayed through the same handler before subscribing, so
                    // each slot is filled once.
                    foreach (IBKU m in Configuration.MasterBKUs)
                    {
                        BKUAdded(m);
                    }
                    configuration.BKUAdded += BKUAdded;
                    configuration.BKURemoved += BKURemoved;
                }
                OnPropertyChanged("Configuration");
                OnPropertyChanged("IsEditable");
            }
        }

        public IBKU SelectedMasterBKU
        {
            get { return selectedMasterBKU; }
            set
            {
                // Re-selecting the same BKU is a no-op, so no change notification is raised.
                if (selectedMasterBKU == value)
                {
                    return;
                }
                if (selectedMasterBKU != null)
                {
                    // The BKU's number must have a slot, or the dictionary lookup throws.
                    items[selectedMasterBKU.Number].IsSelected = false;
                }
                selectedMasterBKU = value;
                OnPropertyChanged("SelectedMasterBKU");
                if (selectedMasterBKU != null)
                {
                    items[selectedMasterBKU.Number].IsSelected = true;
                }
            }
        }

        public ICommand CopyCommand { get; protected set; }
        public MasterBKUsViewModel()
        {
            Items = new ObservableCollection<IBuilderDeviceItem>();
            AddCommand = new RelayCommand((object o) => Add());
            EditCommand = new RelayCommand((object o) => Edit(o as IBuilderDeviceItem));
            CopyCommand = new RelayCommand((object o) => Copy(o as IBuilderDeviceItem));
            // Requires a non-null SyncContext. A null Configuration sets the context's selection
            // to null.
            SetCurrent = new RelayCommand((object o) => SyncContext.SelectedMainBKU = Configuration?.GetBKU((o as IBuilderDeviceItem).Address));
            // The parameter may be one item or a collection. For a collection, only visible slots
            // are passed on, so empty placeholder slots are skipped.
            RemoveCommand = new RelayCommand((object o) =>
                                {
                                    if (o is IBuilderDeviceItem)
                                        Remove(new IBuilderDeviceItem[] { o as IBuilderDeviceItem });
                                    else
                                        Remove((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
                                }
                             );
            SetDescriptionCommand = new RelayCommand((object o) =>
                                {
                                    if (o is IBuilderDeviceItem)
                                        SetDescription(new IBuilderDeviceItem[] { o as IBuilderDeviceItem }); 
                                    else
                                        SetDescription((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
                                }
                             );
        }

        protected void BKURemoved(IBKU bku)
        {
            // Slave BKUs are not shown here, so their removal leaves the slots untouched.
            if (bku.Mode == BKUMode.SLAVE)
                return;
            // Addresses are compared with Equals, so the selection is dropped even when a
            // different IBKU instance describes the same device.
            if (SelectedMasterBKU != null && SelectedMasterBKU.Address.Equals(bku.Address))
                SelectedMasterBKU = null;
            // The slot is kept but emptied and hidden. It is not re-sorted here, so it stays in
            // place until the next SortData call.
            var item = items[bku.Number];
            item.Address = null;
            item.Image = null;
            item.IsVisible = false;
        }

        protected void BKUAdded(IBKU bku)
        {
            if (bku.Mode == BKUMode.SLAVE)
                return;
            var item = items[bku.Number];
            item.Address = bku.Address;
            item.Name = $"{bku.Address.MainBKU}";
            item.Number = bku.Number;
            item.Image = bku.Type.Image;
            item.IsVisible = true;
            SortData();
        }

        protected void SortData()
        {
            // Only the leading run of visible items in the sorted order is placed. Moving each one
            // to index i in turn fixes earlier positions before later items are placed. Move
            // raises one notification per item instead of resetting the collection.
            var newOrder = Items.OrderBy((i) => i, sorter).ToArray();
            for (int i = 0; i < newOrder.Length && (newOrder[i].IsVisible); i++)
            {
                Items.Move(Items.IndexOf(newOrder[i]), i);
            }
        }

        protected async void Copy(IBuilderDeviceItem item)
        {
            if (Configuration == null)
            {
                return;
            }

            int minNumber = Configuration.Setting.BKUSettings.Select(i => i.RangeBKUs.From).Min();
            int maxItem = Configuration.Setting.BKUSettings.Select(i => i.RangeBKUs.Count).Max();
            // Candidates are numbers in the slot range that no master BKU uses. For a range of
            // 1..4 with masters 1 and 3, the dialog offers 2 and 4 and preselects 2.
            var avaliableAddress = Enumerable.Range(minNumber, maxItem)
                .Except(Configuration.MasterBKUs.Select(b => b.Number))
                .Select(i => new SelectionItem<int>() { Value = i, Name = i.ToString() });
            var requestNewNumber = CommonFunction.RequestChooseItem("Копирование", "Выберете новый адрес:", avaliableAddress, avaliableAddress.FirstOrDefault());
            // Item1 is false when the user cancels the choice.
            if (!requestNewNumber.Item1)
            {
                return;
            }

            try
            {
                OnBusy("Подождите");
                // Copies to the chosen number with the other address parts set to zero. It runs
                // off the UI thread; the BKUAdded handler runs on the UI thread through the
                // configuration's dispatcher.
                await System.Threading.Tasks.Task.Run(() => Configuration.CopyBKU(item.Address, new DeviceAddress(requestNewNumber.Item2.Value, 0, 0, 0)));
            }
            catch (Exception e)
            {
                // The method is async void, so any exception has to be caught here; otherwise it
                // would reach the UI synchronization context.
                MessageBoxWindow.Show("Ошибка", e.Message);
            }
            finally
            {
                OffBusy();
            }
        }

        protected async void Remove(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            // selectedItems may be a deferred Where query. Count enumerates it here, and it is
            // enumerated again on the worker thread.
            if (Configuration == null || selectedItems.Count() == 0)
            {
                return;
            }

            // Only an explicit No cancels the removal.
            if (MessageBoxWindow.Show("Удаление устройств", "Удалить выбранные устройства", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            try
            {
                OnBusy("Подождите");
                // All removals run in one background task. An exception stops at that item, and
                // the removals before it stay in effect.
                await System.Threading.Tasks.Task.Run(() =>
                {
                    foreach (var item in selectedItems)
                    {
                        Configuration.RemoveBKU(item.Address);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", e.Message);
            }
            finally
            {
                OffBusy();
            }
        }

        protected void SetDescription(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null || selectedItems.Count() == 0)
            {
                return;
            }

            try
            {
                // The maximum text length comes from the settings, and the input starts empty.
                Tuple<bool, string> res = CommonFunction.RequestInputText("Ввод описания", "Введите описание:", Configuration.Setting.DescriptionLenght, string.Empty);
                if (res.Item1)
                {
                    // The same text goes to every selected item. A failure skips the remaining
                    // items.
                    foreach (var item in selectedItems)
                    {
                        Configuration.SetBKUDescription(item.Address, res.Item2);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение описания", "Ошибка при изменении описания (" + e.Message + ")");
            }
        }

        protected void Edit(IBuilderDeviceItem item)
        {
            // Nothing opens when Editors is null.
            Editors?.OpenBKUEditor(item.Address);
        }

        protected void Add()
        {
            if (Configuration == null)
            {
                return;
            }
            Editors?.OpenMasterBKUEditor();
        }
    }
}
