/*
 * Keeps two area lists in step with an IConfiguration: Areas holds the existing areas, and
 * NotExistAreas holds the unused numbers in RangeAreas. Setting Configuration rebuilds both lists
 * and subscribes to AreaAdded and AreaRemoved. Add and Remove only call the configuration on a
 * background task, and those events then move items between the lists.
 */
namespace ConfiguratorBKU3200D.ViewModels
{
    #region

    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using System.Windows.Input;

    using Commands;

    using Dialogs;

    using Models;

    #endregion

    internal class MasterAreaEditorViewModel : ItemEditorViewModel
    {
        protected IConfiguration configuration;

        public ICommand AddCommand { get; protected set; }

        public ICommand RemoveCommand { get; protected set; }

        protected SelectableAreaSorter areaSorter = new SelectableAreaSorter();

        protected SelectableIntegerSorter notExistAreaSorter = new SelectableIntegerSorter();

        public ObservableCollection<SelectionItem<IArea>> Areas { get; } = new ObservableCollection<SelectionItem<IArea>>();
        public ObservableCollection<SelectionItem<int>> NotExistAreas { get; } = new ObservableCollection<SelectionItem<int>>();

        /// <summary>
        /// Custom sorters are assigned to the default views, so bound lists appear in sorter order
        /// rather than in insertion order.
        /// </summary>
        public MasterAreaEditorViewModel()
        {
            ((ListCollectionView)CollectionViewSource.GetDefaultView(this.Areas)).CustomSort = this.areaSorter;
            ((ListCollectionView)CollectionViewSource.GetDefaultView(this.NotExistAreas)).CustomSort = this.notExistAreaSorter;

            this.AddCommand = new RelayCommand(async o => await this.Add());
            this.RemoveCommand = new RelayCommand(async o => await this.Remove());
        }

        public IConfiguration Configuration
        {
            get
            {
                return this.configuration;
            }

            set
            {
                // The lists are cleared only when a previous configuration existed; before the
                // first assignment they are still empty.
                if (this.configuration != null)
                {
                    this.configuration.AreaRemoved -= this.AreaRemoved;
                    this.configuration.AreaAdded -= this.AreaAdded;

                    this.Areas.Clear();
                    this.NotExistAreas.Clear();
                }

                this.configuration = value;
                if (this.configuration != null)
                {
                    this.configuration.AreaRemoved += this.AreaRemoved;
                    this.configuration.AreaAdded += this.AreaAdded;

                    foreach (var area in this.configuration.Areas)
                    {
                        this.Areas.Add(new SelectionItem<IArea> { Value = area });
                    }

                    // With RangeAreas From=1, Count=5 and areas 2 and 4, NotExistAreas gets 1, 3,
                    // 5.
                    foreach (var areaNumber in Enumerable.Range(this.Configuration.Setting.RangeAreas.From, this.Configuration.Setting.RangeAreas.Count).Except(this.Configuration.Areas.Select(a => a.Number)))
                    {
                        this.NotExistAreas.Add(new SelectionItem<int> { Value = areaNumber });
                    }
                }

                this.OnPropertyChanged("Configuration");
            }
        }

        /// <summary>
        /// Single throws unless the new area's number appears exactly once among the unused
        /// numbers.
        /// </summary>
        private void AreaAdded(IArea area)
        {
            this.Areas.Add(new SelectionItem<IArea> { Value = area });
            var sourceItem = this.NotExistAreas.Where(i => i.Value == area.Number).Single();
            this.NotExistAreas.Remove(sourceItem);
        }

        /// <summary>
        /// The existing entry is found by Equals on the area itself, and its number goes back to
        /// the unused list.
        /// </summary>
        private void AreaRemoved(IArea area)
        {
            var sourceItem = this.Areas.Where(i => i.Value.Equals(area)).Single();
            this.Areas.Remove(sourceItem);
            this.NotExistAreas.Add(new SelectionItem<int> { Value = area.Number });
        }

        private async Task Add()
        {
            if (this.Configuration == null)
            {
                return;
            }

            // The selected unused numbers become the numbers of the areas to create.
            var addedItems = this.NotExistAreas.Where(i => i.IsSelected).ToArray();
            if (addedItems.Length == 0)
            {
                return;
            }

            try
            {
                this.OnBusy("Добавление областей...");

                await
                    Task.Run(
                        () =>
                            {
                                foreach (var item in addedItems)
                                {
                                    // Each new area starts with the configured DefaultNumberStarts
                                    // and empty text, and the AreaAdded event updates the lists.
                                    this.Configuration.AddArea(item.Value, this.Configuration.Setting.AreaSettings.DefaultNumberStarts, "");
                                }
                            });
            }
            catch (Exception e)
            {
                // An exception during the loop ends the add, and its message is shown.
                MessageBoxWindow.Show("Добавление областей", $"Ошибка при добавлении областей ({e.Message})");
            }
            finally
            {
               this.OffBusy();
            }
        }

        private async Task Remove()
        {
            if (this.Configuration == null)
            {
                return;
            }

            var removeItems = this.Areas.Where(i => i.IsSelected).ToArray();
            if (removeItems.Length == 0)
            {
                return;
            }

            try
            {
                this.OnBusy("Удаление областей...");

                await
                    Task.Run(
                        () =>
                            {
                                foreach (var item in removeItems)
                                {
                                    // Areas are removed by number, and the AreaRemoved event
                                    // returns each number to NotExistAreas.
                                    this.Configuration.RemoveArea(item.Value.Number);
                                }
                            });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Удаление областей", $"Ошибка при удалении областей ({e.Message})");
            }
            finally
            {
                this.OffBusy();
            }
        }
    }
}
