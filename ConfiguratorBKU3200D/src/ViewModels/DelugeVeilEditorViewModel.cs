/*
 * Lets the user edit one deluge zone of a configuration: its description, the zones that start it
 * and the sensors it drives. Setting Configuration subscribes to its attach and detach events, and
 * setting SourceDelugeVeil then fills four selection lists, splitting the configuration's zones
 * and sensors into attached and available. Commands send the selected items to the configuration
 * on a background task and do not touch the lists themselves. The lists change only when the
 * configuration raises its events, so the view reflects what the configuration actually accepted.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
	class DelugeVeilEditorViewModel : ItemEditorViewModel
	{
		#region Properties

		/// <summary>
		/// Each sorter is shared by both lists of its kind, so attached and available items appear
		/// in the same order.
		/// </summary>
		protected SelectableZoneSorter zoneSorter = new SelectableZoneSorter();
		protected SelectableSensorSorter sensorSorter = new SelectableSensorSorter();

		public ICommand AttachZoneCommand { get; protected set; }
		public ICommand DetachZoneCommand { get; protected set; }
		public ICommand AttachSensorCommand { get; protected set; }
		public ICommand DetachSensorCommand { get; protected set; }

		protected IDelugeVeil sourceDelugeVeil;
		public IDelugeVeil SourceDelugeVeil 
		{
			get => sourceDelugeVeil;
			// Every assignment, including null, empties all four lists before refilling them, so
			// no items from the previous deluge zone remain.
			set
			{
				Zones.Clear();
				ZoneInitiators.Clear();
				Sensors.Clear();
				TriggeredSensors.Clear();

				sourceDelugeVeil = value;

				if (sourceDelugeVeil != null)
				{
					Title = $"Редактирование дренчерной зоны {sourceDelugeVeil.Number}";

					// Without a configuration the lists stay empty, so Configuration must be set
					// before SourceDelugeVeil.
					if (Configuration != null)
					{
						foreach (var zone in sourceDelugeVeil.MasterZones)
						{
							ZoneInitiators.Add(new SelectionItem<IZone> { Value = zone });
						}

						// Example: with configuration zones 1, 2, 3 and master zone 2,
						// ZoneInitiators gets 2 and Zones gets 1 and 3; Except compares the zone
						// objects with their default equality.
						foreach (var zone in Configuration.Zones.Except(SourceDelugeVeil.MasterZones))
						{
							Zones.Add(new SelectionItem<IZone> { Value = zone });
						}

						foreach (var sensor in sourceDelugeVeil.SlaveSensors)
						{
							TriggeredSensors.Add(new SelectionItem<ISensor> { Value = sensor });
						}

						// Only sensors from SensorsWithoutExtinguishing are offered as available.
						foreach (var sensor in Configuration.SensorsWithoutExtinguishing.Except(SourceDelugeVeil.SlaveSensors))
						{
							Sensors.Add(new SelectionItem<ISensor> { Value = sensor });
						}
					}
				}

				OnPropertyChanged();
			}
		}

		protected IConfiguration configuration;
		public IConfiguration Configuration
		{
			get => configuration;

			// The current deluge zone is dropped first, so the lists are cleared while the old
			// configuration is still set and before the new one has filled anything.
			set
			{
				// Сброс состояния редактора.
				SourceDelugeVeil = null;

				// Handlers are removed from the old configuration so its events no longer change
				// this editor's lists.
				if (configuration != null)
				{
					configuration.SensorToDelugeVeilAttached -= SensorToDelugeVeilAdded;
					configuration.SensorToDelugeVeilDetached -= SensorFromDelugeVeilRemoved;

					configuration.DelugeVeilToZoneAttached -= ZoneDelugeVeilAdded;
					configuration.DelugeVeilToZoneDetached -= ZoneDelugeVeilRemoved;
				}

				configuration = value;

				if (configuration != null)
				{
					configuration.SensorToDelugeVeilAttached += SensorToDelugeVeilAdded;
					configuration.SensorToDelugeVeilDetached += SensorFromDelugeVeilRemoved;

					configuration.DelugeVeilToZoneAttached += ZoneDelugeVeilAdded;
					configuration.DelugeVeilToZoneDetached += ZoneDelugeVeilRemoved;
				}
			}
		}

		public string Description
		{
			get => SourceDelugeVeil?.Description;
			set
			{
				// The new text is written through the configuration by deluge zone number, and a
				// notification is raised only when the text differs.
				if (SourceDelugeVeil != null && !SourceDelugeVeil.Description.Equals(value))
				{
					Configuration?.SetDelugeVeilDescription(SourceDelugeVeil.Number, value);
					OnPropertyChanged();
				}
			}
		}

		/// <summary>
		/// Each item wraps a model object with an IsSelected flag, and the commands act on the
		/// flagged items.
		/// </summary>
		public ObservableCollection<SelectionItem<IZone>> Zones { get; protected set; } = new ObservableCollection<SelectionItem<IZone>>();
		public ObservableCollection<SelectionItem<IZone>> ZoneInitiators { get; protected set; } = new ObservableCollection<SelectionItem<IZone>>();
		public ObservableCollection<SelectionItem<ISensor>> Sensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();
		public ObservableCollection<SelectionItem<ISensor>> TriggeredSensors { get; protected set; } = new ObservableCollection<SelectionItem<ISensor>>();

		#endregion

		#region Constructors

		/// <summary>
		/// Custom sorting is set on the default collection views, which WPF bindings use for these
		/// collections.
		/// </summary>
		public DelugeVeilEditorViewModel()
		{
			((ListCollectionView)CollectionViewSource.GetDefaultView(Zones)).CustomSort = zoneSorter;
			((ListCollectionView)CollectionViewSource.GetDefaultView(ZoneInitiators)).CustomSort = zoneSorter;

			((ListCollectionView)CollectionViewSource.GetDefaultView(Sensors)).CustomSort = sensorSorter;
			((ListCollectionView)CollectionViewSource.GetDefaultView(TriggeredSensors)).CustomSort = sensorSorter;

			// Each command discards its parameter and acts on the current selection in the
			// matching list.
			AttachSensorCommand = new RelayCommand(async (o) => await AddTriggeredSensor());
			DetachSensorCommand = new RelayCommand(async (o) => await RemoveTriggeredSensor());

			AttachZoneCommand = new RelayCommand(async (o) => await AddInitiatorZone());
			DetachZoneCommand = new RelayCommand(async (o) => await RemoveInitiatorZone());
		}
		#endregion

		#region Event handlers

		private void ZoneDelugeVeilRemoved(IZone zone, IDelugeVeil delugeVeil)
		{
			// Events for other deluge zones are ignored, and zones are matched by Number.
			if (SourceDelugeVeil != null && SourceDelugeVeil.Number == delugeVeil.Number)
			{
				Zones.Add(new SelectionItem<IZone> { Value = zone });
				// Single throws unless exactly one initiator with this number is listed.
				ZoneInitiators.Remove(ZoneInitiators.Where(i => i.Value.Number == zone.Number).Single());
			}
		}

		private void ZoneDelugeVeilAdded(IZone zone, IDelugeVeil delugeVeil)
		{
			if (SourceDelugeVeil != null && SourceDelugeVeil.Number == delugeVeil.Number)
			{
				ZoneInitiators.Add(new SelectionItem<IZone> { Value = zone });
				Zones.Remove(Zones.Where(i => i.Value.Number == zone.Number).Single());
			}
		}

		private void SensorFromDelugeVeilRemoved(IDelugeVeil delugeVeil, ISensor sensor)
		{
			if (SourceDelugeVeil != null && SourceDelugeVeil.Number == delugeVeil.Number)
			{
				// The sensor goes back to the available list only when
				// IsSensorWithoutExtinguishing returns false.
				if (!Configuration.IsSensorWithoutExtinguishing(sensor))
				{
					Sensors.Add(new SelectionItem<ISensor> { Value = sensor });
				}

				// The sensor is found with Equals here, while the attach handler below matches by
				// Address.
				TriggeredSensors.Remove(TriggeredSensors.Where(i => i.Value.Equals(sensor)).Single());
			}
		}

		private void SensorToDelugeVeilAdded(IDelugeVeil delugeVeil, ISensor sensor)
		{
			if (SourceDelugeVeil != null && SourceDelugeVeil.Number == delugeVeil.Number)
			{
				TriggeredSensors.Add(new SelectionItem<ISensor> { Value = sensor });
				// Single throws unless exactly one available sensor has this address.
				Sensors.Remove(Sensors.Where(i => i.Value.Address == sensor.Address).Single());
			}
		}

		#endregion

		#region Methods

		private async Task AddInitiatorZone()
		{
			if (Configuration == null || SourceDelugeVeil == null)
			{
				return;
			}

			// The selection is copied into an array before the background work starts, so later
			// selection changes in the UI do not affect the loop.
			var addedItems = Zones.Where(i => i.IsSelected).ToArray();

			if (addedItems.Length == 0)
			{
				return;
			}

			try
			{
				OnBusy("Добавление зон инициаторов...");

				// Zones are attached one at a time, so an exception stops the loop and keeps the
				// attachments already made.
				await Task.Run(() =>
				{
					foreach (var zoneItem in addedItems)
					{
						Configuration.AttachDelugeVeilToZone(zoneItem.Value.Number, SourceDelugeVeil.Number);
					}
				});
			}
			catch (Exception exception)
			{
				// Any failure is shown to the user rather than thrown out of the command.
				MessageBoxWindow.Show("Добавление зоны инициатора", $"Ошибка при добавлении зоны инициатора ({exception.Message})", MessageBoxButton.OK);
			}
			finally
			{
				// The busy state is always cleared, whether the work succeeded or failed.
				OffBusy();
			}
		}

		private async Task RemoveInitiatorZone()
		{
			if (Configuration == null || SourceDelugeVeil == null) 
			{
				return;
			}

			var removeItems = ZoneInitiators.Where(i => i.IsSelected).ToArray();

			if (removeItems.Length == 0)
			{
				return;
			}

			try
			{
				OnBusy("Удаление зон инициаторов...");

				await Task.Run(() =>
				{
					foreach (var zoneItem in removeItems)
					{
						// Each successful detach raises DelugeVeilToZoneDetached, and
						// ZoneDelugeVeilRemoved moves the zone back to Zones.
						Configuration.DetachDelugeVeilToZone(zoneItem.Value.Number, SourceDelugeVeil.Number);
					}
				});
			}
			catch (Exception exception)
			{
				MessageBoxWindow.Show("Удаление зоны инициатора", $"Ошибка при удалении зоны инициатора ({exception.Message})", MessageBoxButton.OK);
			}
			finally
			{
				OffBusy();
			}
		}

		private async Task AddTriggeredSensor()
		{
			if (Configuration == null || SourceDelugeVeil == null)
			{
				return;
			}

			var addedItems = Sensors.Where(i => i.IsSelected).ToArray();

			if (addedItems.Length == 0)
			{
				return;
			}

			try
			{
				OnBusy("Добавление зависимых адресных устройств...");

				await Task.Run(() =>
				{
					foreach (var sensor in addedItems)
					{
						// Sensors are identified to the configuration by Address, and each success
						// raises SensorToDelugeVeilAttached, which moves the sensor to
						// TriggeredSensors.
						Configuration.AttachSensorToDelugeVeil(SourceDelugeVeil.Number, sensor.Value.Address);
					}
				});
			}
			catch (Exception exception)
			{
				MessageBoxWindow.Show("Добавление зависимого АУ", $"Ошибка при добавлении зависимого АУ ({exception.Message})", MessageBoxButton.OK);
			}
			finally
			{
				OffBusy();
			}
		}

		private async Task RemoveTriggeredSensor()
		{
			if (Configuration == null || SourceDelugeVeil == null)
			{
				return;
			}

			var removeItems = TriggeredSensors.Where(i => i.IsSelected).ToArray();

			if (removeItems.Length == 0)
			{
				return;
			}

			try
			{
				OnBusy("Удаление зависимых адресных устройств...");

				await Task.Run(() =>
				{
					foreach (var sensor in removeItems)
					{
						// Each successful detach raises SensorToDelugeVeilDetached, which removes
						// the sensor from TriggeredSensors.
						Configuration.DetachSensorToDelugeVeil(SourceDelugeVeil.Number, sensor.Value.Address);
					}
				});
			}
			catch (Exception exception)
			{
				MessageBoxWindow.Show("Удаление зависимых АУ", $"Ошибка при удалении зависимых АУ ({exception.Message})", MessageBoxButton.OK);
			}
			finally
			{
				OffBusy();
			}
		}

		#endregion
	}
}
