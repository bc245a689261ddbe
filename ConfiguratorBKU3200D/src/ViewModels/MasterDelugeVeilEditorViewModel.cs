/*
 * Keeps two bindable lists in step with a configuration: the deluge veils that exist, and the
 * numbers in the configured range that have no veil yet. Assigning Configuration rebuilds both
 * lists and subscribes to the configuration's add and remove events. The Add and Remove commands
 * pass the selected entries to the configuration on a background task. The events it raises then
 * move entries from one list to the other. Each batch runs inside a busy state, and an exception
 * is shown in a message box.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels
{
	class MasterDelugeVeilEditorViewModel : ItemEditorViewModel
	{
		protected IConfiguration configuration = null;
		protected SelectableDelugeVeilSorter delugeVeilSorter = new SelectableDelugeVeilSorter();
		protected SelectableIntegerSorter notExistDelugeVeilSorter = new SelectableIntegerSorter();

		public ObservableCollection<SelectionItem<IDelugeVeil>> DelugeVeils { get; } = new ObservableCollection<SelectionItem<IDelugeVeil>>();
		public ObservableCollection<SelectionItem<int>> NotExistDelugeVeils { get; } = new ObservableCollection<SelectionItem<int>>();
		public ICommand AddCommand { get; protected set; }
		public ICommand RemoveCommand { get; protected set; }

		public IConfiguration Configuration
		{
			get => configuration;
			set
			{
				// Unsubscribing from the old configuration first stops its events from changing
				// these lists after it has been replaced.
				if (configuration != null)
				{
					configuration.DelugeVeilRemoved -= DelugeVeilRemoved;
					configuration.DelugeVeilAdded -= DelugeVeilAdded;

					DelugeVeils.Clear();
					NotExistDelugeVeils.Clear();
				}

				configuration = value;

				if (configuration != null)
				{
					configuration.DelugeVeilRemoved += DelugeVeilRemoved;
					configuration.DelugeVeilAdded += DelugeVeilAdded;

					foreach (var delugeVeil in configuration.DelugeVeils)
					{
						DelugeVeils.Add(new SelectionItem<IDelugeVeil>() { Value = delugeVeil });
					}

					// Example: with From 1, Count 5 and existing veils 2 and 4, the free numbers
					// are 1, 3 and 5.
					var freeNumbers = Enumerable.Range(Configuration.Setting.RangeDelugeVeils.From, Configuration.Setting.RangeDelugeVeils.Count).Except(Configuration.DelugeVeils.Select(d => d.Number));

					foreach (var number in freeNumbers)
					{
						NotExistDelugeVeils.Add(new SelectionItem<int>() { Value = number });
					}
				}

				OnPropertyChanged(nameof(Configuration));
			}
		}

		/// <summary>
		/// The custom sorters act on the default collection views, so bound controls show sorted
		/// entries while the collections keep insertion order.
		/// </summary>
		public MasterDelugeVeilEditorViewModel() : base()
		{
			((ListCollectionView)CollectionViewSource.GetDefaultView(DelugeVeils)).CustomSort = delugeVeilSorter;
			((ListCollectionView)CollectionViewSource.GetDefaultView(NotExistDelugeVeils)).CustomSort = notExistDelugeVeilSorter;

			AddCommand = new RelayCommand(async o => await Add(), null);
			RemoveCommand = new RelayCommand(async o => await Remove(), null);
		}

		private void DelugeVeilAdded(IDelugeVeil delugeVeil)
		{
			DelugeVeils.Add(new SelectionItem<IDelugeVeil>() { Value = delugeVeil });
			// Single throws unless the number appears exactly once in the free list, for example
			// when it lies outside the range.
			NotExistDelugeVeils.Remove(NotExistDelugeVeils.Where(i => i.Value == delugeVeil.Number).Single());
		}

		private void DelugeVeilRemoved(IDelugeVeil delugeVeil)
		{
			// Matches the entry by Equals on the veil itself, then returns its number to the free
			// list.
			DelugeVeils.Remove(DelugeVeils.Where(i => i.Value.Equals(delugeVeil)).Single());
			NotExistDelugeVeils.Add(new SelectionItem<int>() { Value = delugeVeil.Number });
		}

		private async Task Add()
		{
			if (Configuration == null)
			{
				return;
			}

			// ToArray takes a snapshot, because the DelugeVeilAdded handler removes entries from
			// this collection while the loop runs.
			var addedItems = NotExistDelugeVeils.Where(i => i.IsSelected).ToArray();

			if (addedItems.Length == 0)
			{
				return;
			}

			try
			{
				OnBusy("Добавление дренчерных зон...");

				await Task.Run(() =>
				{
					foreach (var item in addedItems)
					{
						// A failure stops the loop, so items added before it stay added and the
						// rest are skipped.
						Configuration.AddDelugeVeil(item.Value, "");
					}
				});
			}
			catch (System.Exception ex)
			{
				MessageBoxWindow.Show("Добавление дренчерных завес", $"Ошибка при добавлении дренчерных завес ({ex.Message})", MessageBoxButton.OK);
			}
			finally
			{
				OffBusy();
			}
		}

		private async Task Remove()
		{
			if (Configuration == null)
			{
				return;
			}

			// This is also a snapshot, for the same reason, since DelugeVeilRemoved edits
			// DelugeVeils.
			var removedItems = DelugeVeils.Where(i => i.IsSelected).ToArray();

			if (removedItems.Length == 0)
			{
				return;
			}

			try
			{
				OnBusy("Удаление дренчерных зон...");

				await Task.Run(() =>
				{
					foreach (var item in removedItems)
					{
						Configuration.RemoveDelugeVeil(item.Value.Number);
					}
				});
			}
			catch (System.Exception ex)
			{
				MessageBoxWindow.Show("Удаление дренчерных завес", $"Ошибка при удалении дренчерных завес ({ex.Message})", MessageBoxButton.OK);
			}
			finally
			{
				OffBusy();
			}
		}
	}
}
