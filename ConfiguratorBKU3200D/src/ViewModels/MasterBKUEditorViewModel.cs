/*
 * Edits which unit numbers in a configuration are master or single units, keeping two sorted bound
 * lists in step: units present and numbers still free. Setting Configuration rebuilds both lists
 * and subscribes to the configuration's add and remove events; those event handlers, not the
 * commands, update the lists. The commands collect the selected items, show a busy state and call
 * the configuration on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;

using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Dialogs;

namespace ConfiguratorBKU3200D.ViewModels
{
    class MasterBKUEditorViewModel : ItemEditorViewModel
    {
        #region Properties
        /// <summary>
        /// Возвращает команду добавления БКУ
        /// </summary>
        public ICommand AddCommand { get; protected set; }
        /// <summary>
        /// Возвращает команду удаления БКУ
        /// </summary>
        public ICommand RemoveCommand { get; protected set; }
        /// <summary>
        /// Возвращает или задает конфигурацию
        /// </summary>
        public IConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                // The lists are rebuilt from scratch on every assignment, even when the same
                // configuration is assigned again.
                FreeBKUs.Clear();
                BKUs.Clear();
                // Handlers are detached from the old configuration first, so its later events no
                // longer edit these lists.
                if (configuration != null)
                {
                    configuration.BKUAdded -= BKUAdded;
                    configuration.BKURemoved -= BKURemoved;
                }
                configuration = value;
                if (configuration != null)
                {
                    configuration.BKUAdded += BKUAdded;
                    configuration.BKURemoved += BKURemoved;
                    foreach (var item in Configuration.MasterBKUs)
                    {
                        BKUs.Add(new SelectionItem<IBKU>() { Value = item });
                    }
                    // The number range comes from the first BKU setting, or from the default type
                    // setting when none is configured.
                    var bkuSetting = Configuration.Setting.BKUSettings.FirstOrDefault();
                    if (bkuSetting == null)
                    {
                        bkuSetting = Configuration.Setting.DefaultBKUTypeSetting;
                    }
                    // Free numbers are the range minus the MainBKU numbers already used by
                    // masters. For example, From 1, Count 4 and a master at 2 give 1, 3 and 4.
                    foreach (var i in Enumerable.Range(bkuSetting.RangeBKUs.From, bkuSetting.RangeBKUs.Count).Except(Configuration.MasterBKUs.Select(i => i.Address.MainBKU)))
                    {
                        FreeBKUs.Add(new SelectionItem<int>() { Value = i });
                    }
                }
                OnPropertyChanged("Configuration");
            }
        }
        /// <summary>
        /// Возвращает связанный список БКУ, подключенных к БКУ-Мастеру
        /// </summary>
        public ObservableCollection<SelectionItem<IBKU>> BKUs { get; protected set; } = new ObservableCollection<SelectionItem<IBKU>>();
        /// <summary>
        /// Возвращает связанный список номеров БКУ, которые можно добавить к БКУ-Мастеру
        /// </summary>
        public ObservableCollection<SelectionItem<int>> FreeBKUs { get; protected set; } = new ObservableCollection<SelectionItem<int>>();
        #endregion



        #region Methods

        /// <summary>
        /// Возвращает или задает конфигурацию устройства
        /// </summary>
        protected IConfiguration configuration;
        /// <summary>
        /// Возвращает или задает компаратор для сортировки связанного списка БКУ
        /// </summary>
        protected SelectableBKUSorter bkuSorter = new SelectableBKUSorter();
        /// <summary>
        /// Возвращает или задает компаратор для сортировки связанного списка номеров
        /// </summary>
        protected SelectableIntegerSorter freeBKUSorter = new SelectableIntegerSorter();
        /// <summary>
        /// Обработчик при отсоединении БКУ
        /// </summary>
        /// <param name="bku"></param>
        private void BKURemoved(IBKU bku)
        {
            // Slave units are not listed here; ClearBKU removes them before their master.
            if (bku.Mode == BKUMode.SLAVE)
                return;
            // First throws if the unit is not listed, so every non-slave unit being removed must
            // already be in BKUs. Its number then becomes free again.
            BKUs.Remove(BKUs.Where(i => i.Value.Equals(bku)).First());
            FreeBKUs.Add(new SelectionItem<int>() { Value = bku.Number });
        }
        /// <summary>
        /// Обработчик при добавлении БКУ
        /// </summary>
        /// <param name="bku"></param>
        private void BKUAdded(IBKU bku)
        {
            // The added unit's number must still be in FreeBKUs, since First throws when nothing
            // matches; the number moves from the free list to the unit list.
            FreeBKUs.Remove(FreeBKUs.Where(i => i.Value == bku.Number).First());
            BKUs.Add(new SelectionItem<IBKU>() { Value = bku });
        }
        /// <summary>
        /// The default views sort both lists with custom comparers, so new items appear in order
        /// wherever Add places them.
        /// </summary>
        public MasterBKUEditorViewModel()
        {
            (CollectionViewSource.GetDefaultView(BKUs) as ListCollectionView).CustomSort = bkuSorter;
            (CollectionViewSource.GetDefaultView(FreeBKUs) as ListCollectionView).CustomSort = freeBKUSorter;
            AddCommand = new RelayCommand(async o => { await AddBKU(); });
            RemoveCommand = new RelayCommand(async o => { await RemoveBKU(); });
        }
        private async Task AddBKU()
        {
            if (Configuration == null)
            {
                return;
            }
            // The selection is copied to an array because the BKUAdded handler removes items from
            // FreeBKUs while the loop runs.
            var addedItems = FreeBKUs.Where(i => i.IsSelected).ToArray();
            if (addedItems.Length == 0)
            {
                return;
            }
            try
            {
                SelectionItem<BKUMode> bkuType = null;
                var types = new SelectionItem<BKUMode>[] 
                {
                    new SelectionItem<BKUMode>() { Value = BKUMode.MASTER, Name = "Мастер" },
                    new SelectionItem<BKUMode>() { Value = BKUMode.SINGLE, Name = "Одиночный" }
                };
                // One type is chosen for all selected numbers, with Master preselected; cancelling
                // the choice adds nothing.
                var chooseResult = CommonFunction.RequestChooseItem<SelectionItem<BKUMode>>("Выбор типа", "Выберете тип:", types, types.FirstOrDefault());
                if (!chooseResult.Item1)
                {
                    return;
                }
                bkuType = chooseResult.Item2;
                OnBusy("Добавление БКУ...");
                // The additions run on a worker thread; the configuration raises BKUAdded through
                // its dispatcher, so the handlers that modify bound collections run on the UI
                // thread.
                await Task.Run(() =>
                {
                    // An exception stops the loop. Units added before it stay in the configuration
                    // and the lists, and the message box reports the error.
                    foreach (var item in addedItems)
                    {
                        if (bkuType.Value == BKUMode.MASTER)
                        {
                            Configuration.AddMasterBKU(item.Value, 1, "");
                        }
                        else
                        {
                            Configuration.AddSingleBKU(item.Value, 1, "");
                        }
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Добавление БКУ", "Ошибка при добавлении БКУ (" + e.Message + ")", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }
        private async Task RemoveBKU()
        {
            if (Configuration == null)
            {
                return;
            }
            // Copied for the same reason as in AddBKU: the BKURemoved handler changes BKUs while
            // the worker loop runs.
            var removeItems = BKUs.Where(i => i.IsSelected).ToArray();
            if (removeItems.Length == 0)
            {
                return;
            }
            try
            {
                OnBusy("Удаление БКУ...");
                await Task.Run(() =>
                {
                    foreach (var item in removeItems)
                    {
                        // Units are removed by address; the BKURemoved handler then updates both
                        // lists.
                        Configuration.RemoveBKU(item.Value.Address);
                    }
                });
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Удаление БКУ", "Ошибка при удалении БКУ (" + e.Message + ")", MessageBoxButton.OK);
            }
            finally
            {
                OffBusy();
            }
        }
        #endregion
    }
}
