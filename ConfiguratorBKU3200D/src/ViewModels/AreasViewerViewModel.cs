/*
 * Shows a configuration's areas as a list of row view models and turns the view's commands into
 * calls on that configuration. Setting Configuration builds one hidden row per number in the
 * configured area range. It then reveals rows for the areas already present and subscribes to the
 * configuration's add, remove and start-count events so the rows follow later changes. SyncContext
 * relays configuration and selection changes from a shared context, and SelectedArea flags the
 * matching row. Rows are looked up by area number in a dictionary, while the observable Items
 * collection holds the same row objects in display order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;

namespace ConfiguratorBKU3200D.ViewModels
{
    class AreasViewerViewModel : ItemViewerBaseViewModel
    {
        #region Properties

        /// <summary>
        /// Comparer passed to OrderBy in SortData to decide the display order of rows.
        /// </summary>
        protected BuilderItemSorter sorter = new BuilderItemSorter();
        /// <summary>
        /// Holds the same row objects as Items, keyed by area number, so changing an entry changes
        /// the displayed row. The dictionary is filled only by the Configuration setter, and
        /// AreaAdded, AreaRemoved and SelectedArea index it without checking, so the area numbers
        /// they receive must lie within the configured range.
        /// </summary>
        protected Dictionary<int, BuilderAreaItemViewModel> items = new Dictionary<int, BuilderAreaItemViewModel>();
        protected SyncBuilderContext syncContext = null;
        protected IConfiguration configuration = null;
        protected IArea selectedArea = null;

        public ObservableCollection<IBuilderAreaItem> Items { get; protected set; } = new ObservableCollection<IBuilderAreaItem>();

        /// <summary>
        /// True only while a configuration is set; the Configuration setter raises its change
        /// notification.
        /// </summary>
        public bool IsEditable { get { return (Configuration != null); } }

        public SyncBuilderContext SyncContext
        {
            get
            {
                return syncContext;
            }
            set
            {
                // Detaches from the old context before replacing it, so a discarded context no
                // longer pushes values here. Assigning a context does not copy its current
                // Configuration or SelectedArea; only its later change notifications do.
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

        void SyncContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are matched as plain strings and must equal the context's names
            // exactly; any other notification is ignored.
            if (e.PropertyName == "Configuration")
            {
                this.Configuration = SyncContext.Configuration;
            }
            else if (e.PropertyName == "SelectedArea")
            {
                this.SelectedArea = SyncContext.SelectedArea;
            }
        }

        public override IConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                // The selection is cleared while the old rows are still in the dictionary, because
                // the SelectedArea setter looks up the previously selected row to unselect it;
                // clearing items first would make that lookup fail.
                SelectedArea = null;
                items.Clear();
                Items.Clear();

                // Unhooks the old configuration so its later events cannot reach the rows that
                // were just cleared.
                if (configuration != null)
                {
                    configuration.AreaAdded -= AreaAdded;
                    configuration.AreaRemoved -= AreaRemoved;
                    configuration.AreaNumberStartsChanged -= AreaNumberStartsChanged;
                }
                configuration = value;

                if (configuration != null)
                {
                    // The range is inclusive: From 1 and To 4 give Enumerable.Range(1, 4),
                    // producing rows 1 to 4. To equal to From - 1 gives no rows, and anything
                    // lower makes the count negative, which Enumerable.Range rejects.
                    int start = this.configuration.Setting.RangeAreas.From;
                    int end = this.configuration.Setting.RangeAreas.To;
                    // Creates a hidden row for every number from start to end, so zone events can
                    // index items directly.
                    foreach (var number in Enumerable.Range(start, end - start + 1))
                    {
                        BuilderAreaItemViewModel builderItem = new BuilderAreaItemViewModel() { IsVisible = false };
                        items[number] = builderItem;
                        this.Items.Add(builderItem);
                    }
                    // Existing areas are replayed through the same handler as live additions, and
                    // each call re-sorts the list.
                    foreach (IArea area in Configuration.Areas)
                    {
                        AreaAdded(area);
                    }
                    // Subscribing only after the replay keeps the handlers from running before the
                    // rows and the existing areas are in place.
                    configuration.AreaAdded += AreaAdded;
                    configuration.AreaRemoved += AreaRemoved;
                    configuration.AreaNumberStartsChanged += AreaNumberStartsChanged;
                }
                this.OnPropertyChanged("Configuration");
                this.OnPropertyChanged("IsEditable");
            }
        }

        public IArea SelectedArea
        {
            get
            {
                return this.selectedArea;
            }
            set
            {
                // Assigning the current area again returns without a notification or any change to
                // the row flags.
                if (this.selectedArea == value)
                {
                    return;
                }
                if (this.selectedArea != null)
                {
                    // The old row is unflagged before the field changes, and the new row is
                    // flagged only after the notification has been raised.
                    items[this.selectedArea.Number].IsSelected = false;
                }
                this.selectedArea = value;
                this.OnPropertyChanged("SelectedArea");
                if (this.selectedArea != null)
                {
                    items[this.selectedArea.Number].IsSelected = true;
                }
            }
        }

        public ICommand SetNumberStartCommand { get; protected set; }

        #endregion

        #region Construct

        public AreasViewerViewModel() : base()
        {
            this.EditCommand = new RelayCommand((o) => Edit(o as IBuilderAreaItem));
            // Writes to the shared context rather than to SelectedArea, so the selection returns
            // here through SyncContext_PropertyChanged when the context reports the change. A
            // SyncContext must be set for this command to work.
            this.SetCurrent = new RelayCommand((o) => SyncContext.SelectedArea = Configuration?.GetArea((o as IBuilderAreaItem).Number));
            this.AddCommand = new RelayCommand((o) => Add());
            this.RemoveCommand = new RelayCommand((o) =>
            {
                // A single row is wrapped in a one-element array; any other parameter is cast to a
                // sequence of rows.
                if (o is IBuilderAreaItem && o != null)
                {
                    Remove(new IBuilderAreaItem[] { o as IBuilderAreaItem });
                }
                else
                {
                    Remove(o as IEnumerable<IBuilderAreaItem>);
                }
            });
            this.SetDescriptionCommand = new RelayCommand((o) =>
            {
                if (o is IBuilderAreaItem && o != null)
                {
                    SetDescription(new IBuilderAreaItem[] { o as IBuilderAreaItem });
                }
                else
                {
                    SetDescription(o as IEnumerable<IBuilderAreaItem>);
                }
            });
            this.SetNumberStartCommand = new RelayCommand((o) =>
            {
                if (o is IBuilderAreaItem && o != null)
                {
                    SetNumberStart(new IBuilderAreaItem[] { o as IBuilderAreaItem });
                }
                else
                {
                    SetNumberStart(o as IEnumerable<IBuilderAreaItem>);
                }
            });
        }

        #endregion

        #region Methods

        /// <summary>
        /// Sorts a snapshot, then moves rows into place from the front. The loop stops at the first
        /// hidden row in sorted order. For example, with Items [A hidden, B visible] sorted to [B,
        /// A], B moves from index 1 to 0 and the loop ends at A. Move raises move notifications
        /// instead of resetting the whole list.
        /// </summary>
        protected void SortData()
        {
            IBuilderAreaItem[] ordered = Items.OrderBy((i) => i as IBuilderItem, sorter).ToArray();
            for (int i = 0; i < ordered.Length && ordered[i].IsVisible; i ++)
            {
                this.Items.Move(this.Items.IndexOf(ordered[i]), i);
            }
        }

        /// <summary>
        /// The removals run inside Task.Run, so RemoveArea, the AreaRemoved handler and the
        /// SelectedArea setter all run on a thread-pool thread. Exceptions from that task reach the
        /// catch block through the await.
        /// </summary>
        public async void Remove(IEnumerable<IBuilderAreaItem> selectedItems)
        {
            // An empty selection returns before the confirmation dialog is shown.
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            if (MessageBoxWindow.Show("Удаление устройств", "Удалить выбранные устройства", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.No)
            {
                return;
            }
            try
            {
                // Paired with OffBusy in the finally block, so the busy state ends whether the
                // removal succeeds or fails.
                OnBusy("Подождите");

                await System.Threading.Tasks.Task.Run(new Action(() =>
                {
                    foreach (var item in selectedItems)
                    {
                        // The selection is dropped before its area is removed; AreaRemoved
                        // performs the same check when the configuration raises the event.
                        if (SelectedArea != null && SelectedArea.Number == item.Number)
                        {
                            SelectedArea = null;
                        }
                        this.Configuration.RemoveArea(item.Number);
                    }
                }));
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

        public void SetNumberStart(IEnumerable<IBuilderAreaItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            try
            {
                // The prompt receives the limits of the configured NumberStarts range and
                // DefaultNumberStarts. Nothing is applied unless Item1 is true, and the same value
                // is written to every selected area. The rows pick up the new value through
                // AreaNumberStartsChanged rather than here.
                Tuple<bool, int> inputResult = CommonFunction.RequestInputInteger(
                    "Число запусков", 
                    "Введите значение максимального числа запусков", 
                    this.configuration.Setting.AreaSettings.NumberStarts.To, 
                    this.configuration.Setting.AreaSettings.NumberStarts.From,
                    this.configuration.Setting.AreaSettings.DefaultNumberStarts);
                if (inputResult.Item1)
                {
                    foreach (var item in selectedItems)
                    {
                        this.Configuration.SetAreaNumberStarts(item.Number, inputResult.Item2);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show(
                   "Изменение количества запусков",
                   "Ошибка при изменении количества запусков в области (" + e.Message + ")",
                   System.Windows.MessageBoxButton.OK);
            }
        }

        public void SetDescription(IEnumerable<IBuilderAreaItem> selectedItems)
        {
            if (Configuration == null || selectedItems.FirstOrDefault() == null)
            {
                return;
            }

            try
            {
                // Passes the configured description length and an empty initial text. The entered
                // text is applied unchanged to every selected area.
                Tuple<bool, string> inputResult = CommonFunction.RequestInputText("Ввод описания", "Введите описание:", this.configuration.Setting.DescriptionLenght, string.Empty);
                if (inputResult.Item1)
                {
                    foreach (var item in selectedItems)
                    {
                        this.Configuration.SetAreaDescription(item.Number, inputResult.Item2);
                    }
                }
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show(
                   "Изменение описания",
                   "Ошибка при изменении описания (" + e.Message + ")",
                   System.Windows.MessageBoxButton.OK);
            }
        }

        public void Edit(IBuilderAreaItem item)
        {
            // Without an editor service nothing happens. The item must be non-null because its
            // Number is read.
            if (this.Editors != null)
            {
                this.Editors.OpenAreaEditor(item.Number);
            }
        }

        public void Add()
        {
            if (Configuration == null)
            {
                return;
            }

            // Opens the master editor without an area number; only a loaded configuration is
            // checked first.
            this.Editors.OpenMasterAreaEditor();
        }

        /// <summary>
        /// The row is hidden, not deleted, so its number stays in the dictionary and a later
        /// AreaAdded reuses it. No re-sort happens here, so the hidden row keeps its position until
        /// the next SortData.
        /// </summary>
        void AreaRemoved(IArea area)
        {
            if (SelectedArea != null && SelectedArea.Number.Equals(area.Number))
            {
                SelectedArea = null;
            }
            items[area.Number].IsVisible = false;
        }

        void AreaAdded(IArea area)
        {
            // Reuses the row created in advance for this number. Number is assigned here because
            // those rows were created without one. SortData then moves the now-visible row into
            // order.
            BuilderAreaItemViewModel item = items[area.Number];
            item.Number = area.Number;
            item.MaxNumberStarts = area.NumberStarts;
            item.IsVisible = true;
            SortData();
        }

        void AreaNumberStartsChanged(int number, int value)
        {
            // Unlike the add and remove handlers, this one ignores numbers that have no row.
            if (!items.ContainsKey(number))
            {
                return;
            }

            items[number].MaxNumberStarts = value;
        }

        #endregion

    }
}
