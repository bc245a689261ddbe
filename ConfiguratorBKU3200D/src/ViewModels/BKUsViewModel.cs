/*
 * Shows the slave units of one chosen main unit as a fixed set of slots keyed by unit number, and
 * lets the user copy, remove, describe, edit and add them. A shared sync context pushes the
 * configuration, the main unit and the selected slave into this view model. Setting the
 * configuration rebuilds one hidden slot per number across the BKU settings ranges, and the
 * configuration's BKUAdded/BKURemoved events fill or hide those slots. Choosing a main unit
 * replays its slaves through the same two handlers. Copy and Remove change the configuration on a
 * background task and rely on those events to update the slots.
 */
using System;
using System.Linq;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Commands;

namespace ConfiguratorBKU3200D.ViewModels
{
    class BKUsViewModel : ItemViewerBaseViewModel
    {
        #region Properties
        public ObservableCollection<IBuilderDeviceItem> Items { get; protected set; }

        public bool IsEditable => Configuration != null;

        /// <summary>
        /// Only later change notifications from the context reach this view model; assigning a
        /// context does not copy its current values across.
        /// </summary>
        public SyncBuilderContext SyncContext
        {
            get => syncContext;
            set
            {
                // The handler is detached from the old context first, so a replaced context can no
                // longer drive this view model.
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

        private void SyncContext_PropertyChanged(object sender,
                                                 System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property names other than these three are ignored.
            if(e.PropertyName == nameof(SyncContext.Configuration))
            {
                Configuration = SyncContext.Configuration;
            }
            else if(e.PropertyName == nameof(SyncContext.SelectedMainBKU))
            {
                SourceBKU = SyncContext.SelectedMainBKU;
            }
            else if(e.PropertyName == nameof(SyncContext.SelectedSlaveBKU))
            {
                SelectedBKU = SyncContext.SelectedSlaveBKU;
            }
        }

        public override IConfiguration Configuration
        {
            get => configuration;
            set
            {
                // These resets must run before the dictionary is cleared: clearing SourceBKU hides
                // each old slave's slot and clearing SelectedBKU resets IsSelected, and both look
                // slots up in items, which would throw KeyNotFoundException once it is empty.
                SourceBKU = null;
                SelectedBKU = null;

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
                    // Slots span from the smallest From to the largest To. For example, ranges
                    // 1..8 and 17..32 give 32 slots, including 9..16, which no setting covers. Min
                    // throws InvalidOperationException if there are no BKU settings.
                    int begin = configuration.Setting.BKUSettings.Select(i => i.RangeBKUs.From).Min();
                    int end = configuration.Setting.BKUSettings.Select(i => i.RangeBKUs.To).Max();
                    foreach (int index in Enumerable.Range(begin, end - begin + 1))
                    {
                        var item = new DeviceControlViewModel()
                        {
                            Address = null,
                            Image = null,
                            IsVisible = false
                        };
                        // Slots are keyed by unit number so the handlers and SelectedBKU can find
                        // a unit's slot from bku.Number. A number outside this span throws
                        // KeyNotFoundException there.
                        items[index] = item;
                        Items.Add(item);
                    }

                    // The handlers are subscribed only after every slot exists.
                    configuration.BKUAdded += BKUAdded;
                    configuration.BKURemoved += BKURemoved;
                }

                OnPropertyChanged(nameof(Configuration));
                OnPropertyChanged(nameof(IsEditable));
            }
        }

        public IBKU SourceBKU 
        {
            get => sourceBKU; 
            set
            {
                // The equality check keeps a repeated assignment from replaying all slaves.
                if (sourceBKU == value)
                {
                    return;
                }
                SelectedBKU = null;

                if (sourceBKU != null)
                {
                    // This must run before sourceBKU is reassigned: BKURemoved only hides slaves
                    // whose main address matches the current SourceBKU. After the reassignment,
                    // BKUAdded matches the new unit instead.
                    foreach (IBKU unit in sourceBKU.BKUs)
                    {
                        BKURemoved(unit);
                    }
                }

                sourceBKU = value;
                OnPropertyChanged(nameof(SourceBKU));

                if (sourceBKU != null)
                {
                    foreach (IBKU unit in sourceBKU.BKUs)
                    {
                        BKUAdded(unit);
                    }                    
                }
            }
        }

        public IBKU SelectedBKU
        {
            get => selectedBKU;
            set
            {
                if(selectedBKU == value)
                {
                    return;
                }

                if(selectedBKU != null)
                {
                    // The selected unit's Number must be a key in items, otherwise the lookup
                    // throws.
                    items[selectedBKU.Number].IsSelected = false;
                }

                selectedBKU = value;
                OnPropertyChanged(nameof(SelectedBKU));

                if(selectedBKU != null)
                {
                    items[selectedBKU.Number].IsSelected = true;
                }

            }
        }

        public ICommand CopyCommand { get; protected set; }
        #endregion

        #region Fields
        protected SyncBuilderContext syncContext;
        protected IConfiguration configuration;
        protected IBKU sourceBKU;
        protected IBKU selectedBKU;

        protected BuilderDeviceSorter sorter = new BuilderDeviceSorter();
        protected System.Collections.Generic.Dictionary<int, 
            DeviceControlViewModel> items =
                new System.Collections.Generic.Dictionary<int, DeviceControlViewModel>();
        #endregion

        #region Methods
        public BKUsViewModel()
        {
            Items = new ObservableCollection<IBuilderDeviceItem>();

            // The parameter may be one item or a collection. From a collection only visible slots
            // are passed on, because hidden slots have a null Address.
            RemoveCommand = new RelayCommand(o =>
            {
                if (o is IBuilderDeviceItem)
                {
                    Remove(new[] { o as IBuilderDeviceItem });
                }
                else
                {
                    Remove((o as System.Collections.Generic.IEnumerable<IBuilderDeviceItem>)
                        .Where(i => i.IsVisible));
                }
            });
            SetDescriptionCommand = new RelayCommand(o =>
            {
                if (o is IBuilderDeviceItem)
                {
                    SetDescription(new[] { o as IBuilderDeviceItem });
                }
                else
                {
                    SetDescription((o as System.Collections.Generic.IEnumerable<IBuilderDeviceItem>)
                        .Where(i => i.IsVisible));
                }
            });
            SetCurrent = new RelayCommand(o =>
            {
                // The selection goes through the context instead of SelectedBKU directly. The
                // context's change notification returns through SyncContext_PropertyChanged and
                // sets SelectedBKU from there.
                SyncContext.SelectedSlaveBKU = Configuration?.GetBKU((o as IBuilderDeviceItem).Address);
            });
            CopyCommand = new RelayCommand(o =>
            {
                Copy(o as IBuilderDeviceItem);
            });
            EditCommand = new RelayCommand(o =>
            {
                Edit(o as IBuilderDeviceItem);
            });
            AddCommand = new RelayCommand(o =>
            {
                Add();
            });
        }

        protected void BKURemoved(IBKU bku)
        {
            // Only slaves of the currently shown main unit, and that unit itself, are handled.
            // Every other unit is ignored.
            if(SourceBKU != null &&
               bku.Mode == BKUMode.SLAVE &&
               SourceBKU.Address == bku.Address.MainBKUA)
            {
                // The selection is dropped before the slot is blanked, so its IsSelected flag is
                // reset on the right slot.
                if(SelectedBKU != null &&
                   SelectedBKU.Address == bku.Address)
                {
                    SelectedBKU = null;
                }

                var item = items[bku.Number];
                item.Address = null;
                item.Image = null;
                item.IsVisible = false;
            }
            else if (SourceBKU != null && SourceBKU.Address == bku.Address)
            {
                // Removing the main unit itself clears SourceBKU, and that setter replays
                // BKURemoved for its slaves, which hides all of their slots.
                SourceBKU = null;
            }

        }

        protected void BKUAdded(IBKU bku)
        {
            if (SourceBKU != null &&
                bku.Mode == BKUMode.SLAVE &&
                SourceBKU.Address == bku.Address.MainBKUA)
            {
                var item = items[bku.Number];
                item.Address = bku.Address;
                // The displayed name joins main and slave parts with a dot, e.g. MainBKU 2 and BKU
                // 5 give "2.5".
                item.Name = $"{bku.Address.MainBKU}.{bku.Address.BKU}";
                item.Number = bku.Number;
                item.Image = bku.Type.Image;
                item.IsVisible = true;

                // Sorting runs after every addition, so choosing a main unit with n slaves sorts n
                // times.
                SortData();
            }
        }

        protected void SortData()
        {
            var sortedItems = Items.OrderBy(i => i, sorter).ToArray();
            // The loop stops at the first hidden item in sorted order. For example, with sorted
            // order [B, A, hidden] and Items [A, B, hidden]: at i=0, B moves from 1 to 0; at i=1,
            // A is already at 1.
            for (int i = 0; i < sortedItems.Length && sortedItems[i].IsVisible; i++)
            {
                Items.Move(Items.IndexOf(sortedItems[i]), i);
            }
        }

        protected async void Copy(IBuilderDeviceItem item)
        {
            if(Configuration == null ||
               SourceBKU == null)
            {
                return;
            }

            // The choices are the numbers in the main unit type's range that its slaves do not
            // use. For example, From 1 and Count 4 with slaves 1 and 3 give 2 and 4. The query is
            // lazy, and the default is the first free number, or null when none is left.
            BKUTypeSetting setting = SourceBKU.Type.Setting as BKUTypeSetting;
            var choices =
                Enumerable.Range(setting.RangeBKUs.From, setting.RangeBKUs.Count)
                          .Except(sourceBKU.BKUs.Select(b=> b.Number))
                          .Select(i=> new SelectionItem<int>() 
                          { 
                              Value = i, Name = i.ToString() 
                          });
            var requestNewNumber =
                CommonFunction.RequestChooseItem(
                    "Копирование", 
                    "Выберете новый адрес:",
                    choices,
                    choices.FirstOrDefault());

            // Item1 is false when the user cancels the choice.
            if(!requestNewNumber.Item1)
            {
                return;
            }

            try
            {
                OnBusy("Подождите");
                await Task.Run(() =>
                {
                    // The copy's address uses the main unit's number and the chosen slave number.
                    // The new slot appears through the configuration's BKUAdded event, not through
                    // this method.
                    Configuration.CopyBKU(item.Address,
                                          new DeviceAddress(SourceBKU.Number,
                                                            requestNewNumber.Item2.Value,
                                                            0, 0));
                });

            }
            catch (Exception e)
            {
                // An exception thrown inside the task is rethrown at the await and shown here. The
                // finally block clears the busy state either way.
                MessageBoxWindow.Show("Ошибка", e.Message, System.Windows.MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }

        }

        /// <summary>
        /// The method is async void, so callers cannot await it or see its exceptions.
        /// </summary>
        protected async void Remove(System.Collections.Generic.IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null ||
                selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            if (MessageBoxWindow.Show("Удаление устройств",
                "Удалить выбранные устройства",
                 System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
            {
                return;
            }
          
            try
            {
                OnBusy("Подождите");
                await Task.Run(() =>
                {
                    // Units are removed one at a time. An exception stops the loop, and the
                    // removals already done are kept.
                    foreach (var item in selectedItems)
                    {
                        Configuration.RemoveBKU(item.Address);
                    }
                });

            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", e.Message, System.Windows.MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }

        protected void SetDescription(System.Collections.Generic.IEnumerable<IBuilderDeviceItem> selectedItems)
        {
            if (Configuration == null ||
                selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            try
            {
                // The input starts empty and is limited to the configured description length. The
                // dialog and the changes run on the calling thread, with no busy indicator.
                var input = CommonFunction.RequestInputText("Ввод описания", "Введите описание:",
                    Configuration.Setting.DescriptionLenght, string.Empty);

                if (input.Item1)
                {
                    foreach (var item in selectedItems)
                    {
                        // The same text is written to every selected unit.
                        Configuration.SetBKUDescription(item.Address, input.Item2);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Изменение описания",
                    "Ошибка при изменении описания (" + e.Message + ")",
                    System.Windows.MessageBoxButton.OK);
            }
        }

        protected void Edit(IBuilderDeviceItem item)
        {
            // When Editors is null nothing happens. A null item throws on item.Address.
            Editors?.OpenBKUEditor(item.Address);
        }

        protected void Add()
        {
            if (SourceBKU != null)
            {
                // Adding opens the editor on the main unit's own address, not on a slave address.
                Editors?.OpenBKUEditor(SourceBKU.Address);
            }
        }

        #endregion
    }
}
