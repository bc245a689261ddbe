/*
 * Edits one BKU of a configuration in WPF: it lists the BKU's KLs and subordinate BKUs beside the
 * free numbers left in its type's allowed ranges, and adds or removes them through commands.
 * Setting Configuration clears the edited BKU and moves the event subscriptions to the new
 * configuration, so Configuration is set before SourceBKU. Setting SourceBKU rebuilds all four
 * lists. The commands only call configuration methods on a worker task; the lists change when the
 * configuration raises its Added and Removed events, which move an entry between the occupied list
 * and the free list.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    internal class BKUEditorViewModel : ItemEditorViewModel
    {
        protected IConfiguration configuration;
        protected IBKU sourceBKU;
        /// <summary>
        /// Applied as CustomSort in the constructor; freeDeviceSorter is the one instance shared by
        /// both free-number views.
        /// </summary>
        protected SelectableBKUSorter bkuSorter = new SelectableBKUSorter();
        protected SelectableIntegerSorter freeDeviceSorter = new SelectableIntegerSorter();
        protected SelectableKLSorter klSorter = new SelectableKLSorter();

        /// <summary>
        /// BKUs and KLs hold devices attached to SourceBKU, while FreeBKUs and FreeKLs hold numbers
        /// from the type's ranges that no attached device uses.
        /// </summary>
        public ObservableCollection<SelectionItem<IBKU>> BKUs { get; protected set; } = new ObservableCollection<SelectionItem<IBKU>>();
        public ObservableCollection<SelectionItem<IKL>> KLs { get; protected set; } = new ObservableCollection<SelectionItem<IKL>>();
        public ObservableCollection<SelectionItem<int>> FreeBKUs { get; protected set; } = new ObservableCollection<SelectionItem<int>>();
        public ObservableCollection<SelectionItem<int>> FreeKLs { get; protected set; } = new ObservableCollection<SelectionItem<int>>();

        public ICommand AddKLCommand { get; protected set; }
        public ICommand RemoveKLCommand { get; protected set; }
        public ICommand AddBKUCommand { get; protected set; }
        public ICommand RemoveBKUCommand { get; protected set; }   

        public IConfiguration Configuration
        {
            get => configuration;
            set
            {
                // Clearing the edited BKU first empties the lists, so nothing from the previous
                // configuration stays on screen.
                SourceBKU = null;

                // The old configuration's handlers are detached so its later events cannot edit
                // these lists.
                if (configuration != null)
                {
                    configuration.BKUAdded -= BKUAdded;
                    configuration.BKURemoved -= BKURemoved;
                    configuration.KLAdded -= KLAdded;
                    configuration.KLRemoved -= KLRemoved;
                }

                configuration = value;

                if (configuration != null)
                {
                    configuration.BKUAdded += BKUAdded;
                    configuration.BKURemoved += BKURemoved;
                    configuration.KLAdded += KLAdded;
                    configuration.KLRemoved += KLRemoved;
                }

                OnPropertyChanged(nameof(Configuration));
            }
        }

        public IBKU SourceBKU
        {
            get => sourceBKU;
            set
            {
                // All four lists are emptied before the new value is read, so a null value leaves
                // them empty, while IsMaster and Title keep their earlier values.
                BKUs.Clear();
                FreeBKUs.Clear();
                KLs.Clear();
                FreeKLs.Clear();

                sourceBKU = value;

                if (sourceBKU != null)
                {
                    IsMaster = sourceBKU.Mode == BKUMode.MASTER;
                    Title = $"Редактирование {sourceBKU.Type.Name} {sourceBKU.Address} ";
                    
                    foreach(var kl in sourceBKU.KLs)
                    {
                        KLs.Add(new SelectionItem<IKL>() { Value = kl, Name = $"{kl.Type.Name} {kl.Address.KL}" });
                    }

                    // Example: RangeKLs.From 1 and Count 8 give numbers 1 to 8; if attached KLs
                    // use 2 and 5, FreeKLs receives 1, 3, 4, 6, 7 and 8.
                    var setting = (SourceBKU.Type.Setting as BKUTypeSetting);

                    foreach (var klNumber in Enumerable.Range(setting.RangeKLs.From, setting.RangeKLs.Count).Except(sourceBKU.KLs.Select(kl => kl.Number)))
                    {
                        FreeKLs.Add(new SelectionItem<int>() { Value = klNumber });
                    }

                    foreach (var bku in sourceBKU.BKUs)
                    {
                        BKUs.Add(new SelectionItem<IBKU>() { Value = bku, Name = $"{bku.Type.Name} {bku.Address.BKU}"});
                    }

                    // The same range subtraction is done for subordinate BKUs, using RangeBKUs and
                    // the numbers of sourceBKU.BKUs.
                    foreach (var bkuNumber in Enumerable.Range(setting.RangeBKUs.From, setting.RangeBKUs.Count).Except(sourceBKU.BKUs.Select(b => b.Number)))
                    {
                        FreeBKUs.Add(new SelectionItem<int>() { Value = bkuNumber });
                    }
                }

                OnPropertyChanged(nameof(SourceBKU));
                OnPropertyChanged(nameof(IsMaster));
            }
        }

        public bool IsMaster { get; protected set; }

        public string Description
        {
            get
            {
                return SourceBKU?.Description;
            }
            set
            {
                if (SourceBKU != null)
                {
                    // The change is written only when the text differs, and it goes through the
                    // configuration by the BKU's address rather than onto the object.
                    if (!SourceBKU.Description.Equals(value))
                    {
                        Configuration?.SetBKUDescription(SourceBKU.Address, value);
                        OnPropertyChanged(nameof(Description));
                    }
                }
            }
        }

        /// <summary>
        /// The sorters are set on the default views, so bound controls show sorted order even
        /// though the event handlers append new entries at the end.
        /// </summary>
        public BKUEditorViewModel()
        {
            (CollectionViewSource.GetDefaultView(BKUs) as ListCollectionView).CustomSort = bkuSorter;
            (CollectionViewSource.GetDefaultView(KLs) as ListCollectionView).CustomSort = klSorter;
            (CollectionViewSource.GetDefaultView(FreeBKUs) as ListCollectionView).CustomSort = freeDeviceSorter;
            (CollectionViewSource.GetDefaultView(FreeKLs) as ListCollectionView).CustomSort = freeDeviceSorter;

            // Each command starts its async method; the method catches its own errors and shows
            // them in a message box.
            AddKLCommand = new RelayCommand(async o => await AddKL());
            RemoveKLCommand = new RelayCommand(async o => await RemoveKL());

            AddBKUCommand = new RelayCommand(async o => await AddBKU());
            RemoveBKUCommand = new RelayCommand(async o => await RemoveBKU());
        }

        private void KLRemoved(IKL kl)
        {
            // Only KLs whose BKUA part of the address matches the edited BKU are handled; the
            // matching entry leaves KLs and its number goes back to FreeKLs.
            if(SourceBKU != null && SourceBKU.Address == kl.Address.BKUA)
            {
                KLs.Remove(KLs.Where(i => i.Value.Equals(kl)).First());

                FreeKLs.Add(new SelectionItem<int> { Value = kl.Number });
            }
        }

        private void KLAdded(IKL kl)
        {
            // The reverse move: the number leaves FreeKLs and the new KL is listed under its type
            // name and KL address.
            if (SourceBKU != null && SourceBKU.Address == kl.Address.BKUA)
            {
                FreeKLs.Remove(FreeKLs.Where(i => i.Value == kl.Number).First());

                KLs.Add(new SelectionItem<IKL>() { Value = kl, Name = $"{kl.Type.Name} {kl.Address.KL}"});
            }
        }

        private void BKURemoved(IBKU bku)
        {
            // Subordinate BKUs are matched through the MainBKUA part of their address instead of
            // BKUA.
            if (SourceBKU != null && SourceBKU.Address == bku.Address.MainBKUA)
            {
                BKUs.Remove(BKUs.Where(i => i.Value.Equals(bku)).First());

                FreeBKUs.Add(new SelectionItem<int> { Value = bku.Number });
            }
        }

        private void BKUAdded(IBKU bku)
        {
            if (SourceBKU != null && SourceBKU.Address == bku.Address.MainBKUA)
            {
                FreeBKUs.Remove(FreeBKUs.Where(i => i.Value == bku.Number).First());

                BKUs.Add(new SelectionItem<IBKU>() { Value = bku, Name = $"{bku.Type.Name} {bku.Address.BKU}"});
            }
        }

        private async Task AddKL()
        {
            if (Configuration == null)
                return;

            // ToArray takes a snapshot of the selection, so entries moved between lists by the
            // events while the loop runs do not disturb it.
            var addedItems = FreeKLs.Where(i => i.IsSelected).ToArray();

            if (addedItems.Length == 0)
                return;

            try
            {
                var bkuTypeInfo = SourceBKU.Type;

                // Offers only device types whose Id appears in the BKU type's Relations,
                // preselecting the first; the one chosen type is used for every selected number.
                var requestResult = CommonFunction.RequestChooseItem("Выбор типа устройства", "Выберете тип КЛ",
                    Configuration.Setting.DeviceTypes.Where(i => bkuTypeInfo.Relations.Contains(i.Id)), 
                    Configuration.Setting.DeviceTypes.Where(i => bkuTypeInfo.Relations.Contains(i.Id)).FirstOrDefault());

                // Item1 tells whether the user confirmed; on cancel the finally block still calls
                // OffBusy even though OnBusy was not called.
                if (!requestResult.Item1)
                    return;

                // The busy state starts only after the dialog closes, so it does not cover the
                // type choice.
                OnBusy("Добавление КЛ...");

                await Task.Run(() =>
                {
                    // Each number becomes a KL on this BKU, addressed by its MainBKU and BKU
                    // parts, with the chosen type Id and an empty description.
                    foreach (var item in addedItems)
                        Configuration.AddKL(SourceBKU.Address.MainBKU, sourceBKU.Address.BKU, item.Value, requestResult.Item2.Id, "");
                });
            }
            catch (Exception err)
            {
                // A failure stops the loop at that item; KLs added before it are not removed here.
                MessageBoxWindow.Show("Добавление КЛ", $"Ошибка при добавлении КЛ ({err.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        private async Task RemoveKL()
        {
            if (Configuration == null)
                return;

            var removeItems = KLs.Where(i => i.IsSelected).ToArray();

            if (removeItems.Length == 0)
                return;

            try
            {
                OnBusy("Удаление КЛ...");

                await Task.Run(() =>
                {
                    // KLs are removed by their full address, one call per selected entry.
                    foreach (var item in removeItems)
                        Configuration.RemoveKL(item.Value.Address);
                });

            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Удаление КЛ", $"Ошибка при удалении КЛ ({err.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        private async Task AddBKU()
        {
            if (Configuration == null)
                return;

            var addedItems = FreeBKUs.Where(i => i.IsSelected).ToArray();

            if (addedItems.Length == 0)
                return;

            try
            {
                OnBusy("Добавление БКУ...");

                await Task.Run(() => 
                {
                    // Subordinate BKUs are created under the MainBKU of the edited BKU, one per
                    // selected free number, with an empty description.
                    foreach (var item in addedItems)
                        Configuration.AddSlaveBKU(SourceBKU.Address.MainBKU, item.Value, 1, "");
                });
            }
            catch(Exception err)
            {
                MessageBoxWindow.Show("Добавление БКУ", $"Ошибка при добавлении БКУ ({err.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        private async Task RemoveBKU()
        {
            if (Configuration == null)
                return;

            var removeItems = BKUs.Where(i => i.IsSelected).ToArray();

            if (removeItems.Length == 0)
                return;

            try
            {
                OnBusy("Удаление БКУ...");

                await Task.Run(() =>
                {
                    // As with KLs, removal goes by address and the list entries move when
                    // BKURemoved fires.
                    foreach (var item in removeItems)
                        Configuration.RemoveBKU(item.Value.Address);
                });
               
            }
            catch (Exception err)
            {
                MessageBoxWindow.Show("Удаление БКУ", $"Ошибка при удалении БКУ ({err.Message})", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }
    }
}
