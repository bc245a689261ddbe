/*
 * Shows the KLs of one BKU as a fixed set of slots, one per KL number across the ranges of every
 * BKU setting, and keeps the slots in step with a shared sync context and with configuration
 * events. Setting Configuration builds the slots, picking SourceBKU fills the ones it owns, and
 * KLAdded and KLRemoved show or hide single slots. Selection flows back through the sync context
 * rather than being set here directly. Copy, remove and description commands call the
 * configuration, and the resulting events update the slots.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    class KLsViewModel : ItemViewerBaseViewModel
    {
        #region Properties
        /// <summary>
        /// Bound, display-ordered list holding the same slot objects as the items dictionary;
        /// SortData reorders it in place.
        /// </summary>
        public ObservableCollection<IBuilderDeviceItem> Items { get; protected set; } = new ObservableCollection<IBuilderDeviceItem>();
        public bool IsEditable { get { return Configuration != null; } }
        public SyncBuilderContext SyncContext {
            get { return syncContext; }
            set
            {
                // The old context is unhooked before the new one is hooked, so replacing the
                // context never leaves two handlers feeding this view model.
                if (syncContext != null) syncContext.PropertyChanged -= SyncContext_PropertyChanged;
                syncContext = value;
                if (syncContext != null) syncContext.PropertyChanged += SyncContext_PropertyChanged;
            }
        }        
        public override IConfiguration Configuration {
            get { return configuration; }
            set
            {
                // Selection and source are cleared while the old slots still exist, because the
                // SelectedKL setter looks up items by KL number and would fail once items is
                // emptied.
                SourceBKU = null;
                SelectedKL = null;
                items.Clear();
                Items.Clear();

                if (configuration != null)
                {
                    configuration.KLAdded -= KLAdded;
                    configuration.KLRemoved -= KLRemoved;
                    configuration.BKURemoved -= BKURemoved;
                }
                configuration = value;
                if (configuration != null)
                {
                    // BKUSettings must not be empty, as Min and Max throw on an empty sequence;
                    // for ranges 1..8 and 5..16 this gives from 1 and to 16, so 16 hidden slots
                    // keyed 1 to 16.
                    int from = configuration.Setting.BKUSettings.Select(i => i.RangeKLs.From).Min();
                    int to = configuration.Setting.BKUSettings.Select(i => i.RangeKLs.To).Max();
                    foreach (int i in Enumerable.Range(from, to - from + 1))
                    {
                        DeviceControlViewModel _item = new DeviceControlViewModel { Address = null, Image = null, IsVisible = false };
                        items[i] = _item;
                        Items.Add(_item);
                    }

                    configuration.KLAdded += KLAdded;
                    configuration.KLRemoved += KLRemoved;
                    configuration.BKURemoved += BKURemoved;
                }
                OnPropertyChanged("Configuration");
                OnPropertyChanged("IsEditable");
            }
        }
        public IBKU SourceBKU
        {
            get { return sourceBKU; }
            set
            {
                // Reassigning the same BKU does nothing, so slots are not hidden and refilled
                // needlessly.
                if (sourceBKU == value) return;
                SelectedKL = null;
                foreach (DeviceControlViewModel _item in items.Values)
                {
                    _item.Address = null;
                    _item.Image = null;
                    _item.IsVisible = false;
                }
                // The field is set before the KLs are replayed, because KLAdded only fills a slot
                // whose BKU address matches SourceBKU.
                sourceBKU = value;
                OnPropertyChanged("SourceBKU");
                if (sourceBKU != null) foreach (IKL _kl in sourceBKU.KLs) KLAdded(_kl);
            }
        }
        public IKL SelectedKL
        {
            get { return selectedKL; }
            set
            {
                if (selectedKL == value) return;
                // KL numbers must lie in the slot range built by the Configuration setter, or the
                // dictionary lookup throws.
                if (selectedKL != null) items[selectedKL.Number].IsSelected = false;
                selectedKL = value;
                OnPropertyChanged("SelectedKL");
                if (selectedKL != null) items[selectedKL.Number].IsSelected = true;
            }
        }
        public ICommand CopyCommand { get; protected set; }
        #endregion

        #region Fields
        protected SyncBuilderContext syncContext;
        protected IConfiguration configuration;
        protected IBKU sourceBKU;
        protected IKL selectedKL;

        protected BuilderDeviceSorter sorter = new BuilderDeviceSorter();
        /// <summary>
        /// Slots keyed by KL number, created once per configuration and only shown, hidden or
        /// refilled afterwards.
        /// </summary>
        protected Dictionary<int, DeviceControlViewModel> items = new Dictionary<int, DeviceControlViewModel>();
        #endregion

        public KLsViewModel()
        {
            // Commands accept a single item or a collection; from a collection only visible slots
            // are used, so hidden placeholders are never acted on.
            RemoveCommand = new RelayCommand((o) =>
            {
                if (o is IBuilderDeviceItem) Remove(new[] { o as IBuilderDeviceItem });
                else Remove((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
            });
            SetDescriptionCommand = new RelayCommand((o) =>
            {
                if (o is IBuilderDeviceItem) SetDescription(new[] { o as IBuilderDeviceItem });
                else SetDescription((o as IEnumerable<IBuilderDeviceItem>).Where(i => i.IsVisible));
            });
            CopyCommand = new RelayCommand((o) => { Copy(o as IBuilderDeviceItem); });
            // Selection is pushed to the sync context, whose PropertyChanged comes back through
            // SyncContext_PropertyChanged to set SelectedKL; with no configuration the selection
            // becomes null.
            SetCurrent = new RelayCommand((o) => { SyncContext.SelectedKL = Configuration?.GetKL((o as IBuilderDeviceItem).Address); });
            EditCommand = new RelayCommand((o) => { Edit(o as IBuilderDeviceItem); });
            AddCommand = new RelayCommand((o) => { Add(); });
        }

        #region Private members

        void SyncContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Both main and slave BKU selections drive the same SourceBKU, so whichever changed
            // last is the one shown.
            if (e.PropertyName == "Configuration") Configuration = SyncContext.Configuration;
            else if (e.PropertyName == "SelectedMainBKU") SourceBKU = SyncContext.SelectedMainBKU;
            else if (e.PropertyName == "SelectedSlaveBKU") SourceBKU = SyncContext.SelectedSlaveBKU;
            else if (e.PropertyName == "SelectedKL") SelectedKL = SyncContext.SelectedKL;
        }
        void BKURemoved(IBKU bku)
        {
            if (SourceBKU != null  && SourceBKU.Address == bku.Address)
                SourceBKU = null;
        }
        void KLRemoved(IKL kl)
        {
            // Removals on other BKUs are ignored; a removed KL that is selected loses its
            // selection before its slot is blanked.
            if (SourceBKU != null && SourceBKU.Address == kl.Address.BKUA)
            {
                if (SelectedKL != null && SelectedKL.Address.Equals(kl.Address))
                {
                    SelectedKL = null;
                }
                DeviceControlViewModel _item = items[kl.Number];
                _item.IsVisible = false;
                _item.Address = null;
                _item.Image = null;
            }
        }
        void KLAdded(IKL kl)
        {
            if (SourceBKU != null && SourceBKU.Address == kl.Address.BKUA)
            {
                // The slot is filled and made visible, then the list is resorted so the new KL
                // takes its place among the visible ones.
                DeviceControlViewModel _item = items[kl.Number];
                _item.Name = kl.Number.ToString();
                _item.Address = kl.Address;
                _item.Number = kl.Number;
                _item.Image = kl.Type.Image;
                _item.IsVisible = true;
                SortData();
            }
        }
              

        protected void SortData()
        {
            // The sorted copy is a target order; each visible item is moved to its index, and
            // IndexOf is read again every time since earlier moves shift positions.
            IBuilderDeviceItem[] sortedItems = Items.OrderBy(i => i, sorter).ToArray();
            for (int i = 0; i < sortedItems.Length; i++)
            {
                // The loop stops at the first hidden item in sorted order, so positions from there
                // on are left as the moves leave them.
                if (sortedItems[i].IsVisible == false) break;
                Items.Move(Items.IndexOf(sortedItems[i]), i);
            }
        }

        protected async void Copy(IBuilderDeviceItem item)
        {
            if (Configuration == null || SourceBKU == null) return;

            BKUTypeSetting setting = SourceBKU.Type.Setting as BKUTypeSetting;
            // Free numbers are the type's KL range minus numbers already in use: From 1 with Count
            // 4 and KLs 1 and 3 gives 2 and 4, and the first is preselected.
            IEnumerable<SelectionItem<int>> freeNumbers = Enumerable.Range(setting.RangeKLs.From, setting.RangeKLs.Count).Except(sourceBKU.KLs.Select(b => b.Number)).Select(i => new SelectionItem<int> { Value = i, Name = i.ToString() });
            var requestNewNumber = CommonFunction.RequestChooseItem<SelectionItem<int>>("Копирование", "Выберете новый адрес:", freeNumbers, freeNumbers.FirstOrDefault());
            // Item1 is false when the choice dialog is cancelled.
            if (!requestNewNumber.Item1) return;

            try
            {
                OnBusy("Подождите");
                await Task.Run(() =>
                {
                    // The copy keeps the source's main BKU and BKU address, takes the chosen
                    // number with 0 as the last part, and runs off the UI thread; its errors are
                    // caught below once the await rethrows them.
                    Configuration.CopyKL(item.Address, new DeviceAddress(item.Address.MainBKU, item.Address.BKU, requestNewNumber.Item2.Value, 0));
                });
            }
            catch (Exception e) { MessageBoxWindow.Show("Ошибка", e.Message, System.Windows.MessageBoxButton.OK); }
            finally { OffBusy(); }
        }
        protected async void Remove(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null) return;
            // Only an explicit No cancels; any other dialog result goes on to delete.
            if (MessageBoxWindow.Show("Удаление устройств", $"Удалить выбранные устройства", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No) return;

            try
            {
                OnBusy("Подождите");
                // Items are removed one by one in the background; an exception stops the loop, so
                // later items stay and the error is shown.
                await Task.Run(() => { foreach (IBuilderDeviceItem _item in selectedItems) Configuration.RemoveKL(_item.Address); });
            }
            catch (Exception e) { MessageBoxWindow.Show("Ошибка", e.Message, System.Windows.MessageBoxButton.OK); }
            finally { OffBusy(); }
        }
        protected void SetDescription(IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null) return;

            try
            {
                // Input is capped at the configured description length, and the single text
                // entered is applied to every selected item.
                Tuple<bool, string> requestInputText = CommonFunction.RequestInputText("Ввод описания", "Введите описание:", Configuration.Setting.DescriptionLenght, string.Empty);
                if (requestInputText.Item1) foreach (IBuilderDeviceItem _item in selectedItems) Configuration.SetKLDescription(_item.Address, requestInputText.Item2);
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение описания", $"Ошибка при изменении описания ({e.Message})", System.Windows.MessageBoxButton.OK);
            }
        }
        protected void Edit(IBuilderDeviceItem item)
        {
            // With no editors set, nothing opens.
            Editors?.OpenKLEditor(item.Address);
        }
        protected void Add()
        {
            // Adding goes through the BKU editor for the current source BKU; with no source BKU
            // nothing happens.
            if (SourceBKU != null) Editors.OpenBKUEditor(SourceBKU);
        }
        #endregion
    }
}
