/*
 * Keeps the selection in a configuration tree in step, both ways, with a shared builder context.
 * When the context reports a change to one of its Selected* properties, the handler builds a
 * ConfTreeItemId and calls Select or Unselect. When Select marks a tree item, it writes the
 * matching model object back to the context. The selectedItems dictionary holds at most one
 * selected id per item type. It is cleared when the configuration is replaced and pruned when the
 * configuration reports a removed item. EditCommand sends an item to an editor chosen by its type.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using System.Linq;
using ConfiguratorBKU3200D.Models;
using System;
using ConfiguratorBKU3200D.Commands;

namespace ConfiguratorBKU3200D.ViewModels
{
    class ConfigurationTreeViewModel : NotifyPropertyChanged
    {
        protected SyncBuilderContext syncContext;
        protected IConfiguration configuration;

        /// <summary>
        /// The command parameter is cast with "as", so EditCommand expects an IConfTreeItem and
        /// SelectCommand an IConfTreeItemId, and any other parameter type arrives as null.
        /// </summary>
        public ICommand EditCommand { get; protected set; }
        public ICommand SelectCommand { get; protected set; }

        /// <summary>
        /// Редакторы для элементов конфигурации
        /// </summary>
        public ConfigurationItemEditors Editors { get; set; }

        /// <summary>
        /// Контекст сборки контроллеров
        /// </summary>
        public SyncBuilderContext SyncContext
        {
            get
            { 
                return syncContext;
            }
            // Detaches from the previous context before storing the new one, so an old context no
            // longer drives this tree. Null is accepted and leaves the view model unsubscribed.
            // Assigning a context does not copy its Configuration here; that only happens when the
            // context later raises "Configuration".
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
        /// Dispatches on the exact property name string and ignores any other name. A null value
        /// clears the selection of that one type only. A non-null value is turned into an id that
        /// Select can find in Tree.
        /// </summary>
        void SyncContext_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Configuration")
            {
                Configuration = SyncContext.Configuration;
            }
            else if (e.PropertyName == "SelectedMainBKU")
            {
                if (SyncContext.SelectedMainBKU == null)
                {
                    Unselect(ConfTreeItemType.MAIN_BKU);
                }
                else
                {
                    // For example, a selected KL with Address 5 becomes the id {Type = KL, Address
                    // = 5}; devices are identified by Address, while areas, zones and deluge veils
                    // are identified by Number.
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.MAIN_BKU;
                    selectedItem.Address = SyncContext.SelectedMainBKU.Address;
                    this.Select(selectedItem);
                }
            }
            else if (e.PropertyName == "SelectedSlaveBKU")
            {
                if (SyncContext.SelectedSlaveBKU == null)
                {
                    Unselect(ConfTreeItemType.BKU);
                }
                else
                {
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.BKU;
                    selectedItem.Address = SyncContext.SelectedSlaveBKU.Address;
                    this.Select(selectedItem);
                }
            }
            else if (e.PropertyName == "SelectedKL")
            {
                if (SyncContext.SelectedKL == null)
                {
                    Unselect(ConfTreeItemType.KL);
                }
                else
                {
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.KL;
                    selectedItem.Address = SyncContext.SelectedKL.Address;
                    this.Select(selectedItem);
                }
            }
            else if (e.PropertyName == "SelectedSensor")
            {
                if (SyncContext.SelectedSensor == null)
                {
                    Unselect(ConfTreeItemType.SENSOR);
                }
                else
                {
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.SENSOR;
                    selectedItem.Address = SyncContext.SelectedSensor.Address;
                    this.Select(selectedItem);
                }
            }
            else if (e.PropertyName == "SelectedArea")
            {
                if (SyncContext.SelectedArea == null)
                {
                    Unselect(ConfTreeItemType.AREA);
                }
                else
                {
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.AREA;
                    selectedItem.Number = SyncContext.SelectedArea.Number;
                    this.Select(selectedItem);
                }
            }
            else if (e.PropertyName == "SelectedZone")
            {
                if (SyncContext.SelectedZone == null)
                {
                    Unselect(ConfTreeItemType.ZONE);
                }
                else
                {
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.ZONE;
                    selectedItem.Number = SyncContext.SelectedZone.Number;
                    this.Select(selectedItem);
                }
            }
            else if (e.PropertyName == "SelectedDelugeVeil")
            {
                if (SyncContext.SelectedDelugeVeil == null)
                {
                    Unselect(ConfTreeItemType.DELUGE_VEIL);
                }
                else
                {
                    var selectedItem = new ConfTreeItemId();
                    selectedItem.Type = ConfTreeItemType.DELUGE_VEIL;
                    selectedItem.Number = SyncContext.SelectedDelugeVeil.Number;
                    this.Select(selectedItem);
                }
            }
        }

        /// <summary>
        /// Конфигурация
        /// </summary>
        public IConfiguration Configuration
        {
            get => configuration;
            // Stored ids describe items of the old configuration, so they are dropped before
            // anything else.
            set
            {
                selectedItems.Clear();

                // Removal handlers are moved from the old configuration to the new one, so only
                // the current configuration can prune selectedItems.
                if (configuration != null)
                {
                    configuration.AreaRemoved -= Configuration_AreaRemoved;
                    configuration.ZoneRemoved -= Configuration_ZoneRemoved;
                    configuration.DelugeVeilRemoved -= Configuration_DelugeVeilRemoved;
                    configuration.BKURemoved -= Configuration_BKURemoved;
                    configuration.KLRemoved -= Configuration_KLRemoved;
                    configuration.SensorRemoved -= Configuration_SensorRemoved;
                }

                configuration = value;
                Tree.Configuration = configuration;

                if (configuration != null)
                {
                    // Event handlers
                    configuration.AreaRemoved += Configuration_AreaRemoved;
                    configuration.ZoneRemoved += Configuration_ZoneRemoved;
                    configuration.DelugeVeilRemoved += Configuration_DelugeVeilRemoved;
                    configuration.BKURemoved += Configuration_BKURemoved;
                    configuration.KLRemoved += Configuration_KLRemoved;
                    configuration.SensorRemoved += Configuration_SensorRemoved;
                }

                // Raises a notification for "Tree" rather than "Configuration", since the Tree
                // object itself is reassigned its configuration and bindings must refresh.
                OnPropertyChanged("Tree");
            }
        }

        /// <summary>
        /// Forgets the stored selection for a type only when the removed item is the one currently
        /// selected. It does not touch the tree item's IsSelected flag or the context. The probe id
        /// carries only Address or Number, so whether it matches depends on how Equals compares
        /// ids.
        /// </summary>
        private void ConfigurationItemRemove(ConfTreeItemType type, IConfTreeItemId id)
        {
            if (selectedItems.ContainsKey(type) && selectedItems[type].Equals(id))
            {
                selectedItems.Remove(type);
            }
        }

        private void Configuration_SensorRemoved(ISensor sensor)
        {
            ConfigurationItemRemove(ConfTreeItemType.SENSOR, new ConfTreeItemId() { Address = sensor.Address });
        }

        private void Configuration_KLRemoved(IKL kl)
        {
            ConfigurationItemRemove(ConfTreeItemType.KL, new ConfTreeItemId() { Address = kl.Address });
        }

        private void Configuration_BKURemoved(IBKU bku)
        {
            // Any mode other than SLAVE is treated as the main BKU, matching the MAIN_BKU versus
            // BKU split used for selection.
            if (bku.Mode == BKUMode.SLAVE)
            {
                ConfigurationItemRemove(ConfTreeItemType.BKU, new ConfTreeItemId() { Address = bku.Address });
            }
            else // MASTER
            {
                ConfigurationItemRemove(ConfTreeItemType.MAIN_BKU, new ConfTreeItemId() { Address = bku.Address });
            }
        }

        private void Configuration_DelugeVeilRemoved(IDelugeVeil delugeVeil)
        {
            ConfigurationItemRemove(ConfTreeItemType.DELUGE_VEIL, new ConfTreeItemId() { Number = delugeVeil.Number });
        }

        private void Configuration_ZoneRemoved(IZone zone)
        {
            ConfigurationItemRemove(ConfTreeItemType.ZONE, new ConfTreeItemId() { Number = zone.Number });
        }

        private void Configuration_AreaRemoved(IArea area)
        {
            ConfigurationItemRemove(ConfTreeItemType.AREA, new ConfTreeItemId() { Number = area.Number });
        }

        /// <summary>
        /// Keyed by item type, so one item of each type can be selected at the same time, for
        /// example a BKU, a KL and a sensor together.
        /// </summary>
        protected Dictionary<ConfTreeItemType, IConfTreeItemId> selectedItems = new Dictionary<ConfTreeItemType, IConfTreeItemId>();

        /// <summary>
        /// Дерево конфигурации
        /// </summary>
        public ConfigurationTree Tree { get; protected set; } = new ConfigurationTree();

        public ConfigurationTreeViewModel()
        {
            EditCommand = new RelayCommand(o => Edit(o as IConfTreeItem), null);
            SelectCommand = new RelayCommand(o => Select(o as IConfTreeItemId), null);
        }

        /// <summary>
        /// Returns without any change when Tree.Get finds no item for the id. Header types
        /// (CONFIGURATION and the *_HEAD kinds) are never recorded or marked.
        /// </summary>
        public void Select(IConfTreeItemId id)
        {
            var item = Tree.Get(id);

            if (item == null)
                return;

            switch (id.Type)
            {
                case ConfTreeItemType.CONFIGURATION:
                case ConfTreeItemType.DEVICE_HEAD:
                case ConfTreeItemType.BKU_HEAD:
                case ConfTreeItemType.KL_HEAD:
                case ConfTreeItemType.SENSOR_HEAD:
                case ConfTreeItemType.AREA_HEAD:
                case ConfTreeItemType.ZONE_HEAD:
                case ConfTreeItemType.DELUGE_VEIL_HEAD:
                    break;
                default:
                    // If a different item of the same type is stored, it is unselected first. If
                    // the same id is already stored, Select stops here. This keeps the following
                    // Add from meeting an existing key, and it ends a second Select that the
                    // context may trigger for the value just pushed.
                    if (selectedItems.ContainsKey(id.Type))
                    {
                        if (!selectedItems[id.Type].Equals(id))
                        {
                            Unselect(id.Type);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Dictionary.Add would throw for a duplicate key; the branch above guarantees
                    // the type is absent at this point.
                    selectedItems.Add(id.Type, id);

                    var parent = item.Parent;
                    // Expands every ancestor up to the root so the selected item is visible in the
                    // tree.
                    while (parent != null)
                    {
                        parent.IsExpanded = true;
                        parent = parent.Parent;
                    }

                    item.IsSelected = true;
                    // The id is recorded before the context is updated. If setting the context
                    // property raises PropertyChanged, the re-entrant Select then finds the same
                    // id and breaks instead of looping.
                    ConfigurationTree_SelectedItemChanged(id);
                    break;
            }
        }

        /// <summary>
        /// Does nothing when no item of this type is stored. The tree flag is cleared only if the
        /// item still exists, but the stored id is always removed.
        /// </summary>
        public void Unselect(ConfTreeItemType type)
        {
            if (selectedItems.ContainsKey(type))
            {
                var item = Tree.Get(selectedItems[type]);
                if (item != null)
                {
                    item.IsSelected = false;
                }
                selectedItems.Remove(type);
            }
        }

        /// <summary>
        /// Looks up the model object in the current configuration by Address or Number and assigns
        /// it to the matching context property. Header types match no case and change nothing. Both
        /// SyncContext and configuration must be set when a selectable type arrives here.
        /// </summary>
        private void ConfigurationTree_SelectedItemChanged(IConfTreeItemId id)
        {
            switch (id.Type)
            {
                case ConfTreeItemType.MAIN_BKU:
                    // The main and slave BKU both come from GetBKU; they differ only in which
                    // context property receives the result.
                    SyncContext.SelectedMainBKU = configuration.GetBKU(id.Address);
                    break;
                case ConfTreeItemType.BKU:
                    SyncContext.SelectedSlaveBKU = configuration.GetBKU(id.Address);
                    break;
                case ConfTreeItemType.KL:
                    SyncContext.SelectedKL = configuration.GetKL(id.Address);
                    break;
                case ConfTreeItemType.SENSOR:
                    SyncContext.SelectedSensor = configuration.GetSensor(id.Address);
                    break;
                case ConfTreeItemType.AREA:
                    SyncContext.SelectedArea = configuration.GetArea(id.Number);
                    break;
                case ConfTreeItemType.ZONE:
                    SyncContext.SelectedZone = configuration.GetZone(id.Number);
                    break;
                case ConfTreeItemType.DELUGE_VEIL:
                    SyncContext.SelectedDelugeVeil = configuration.GetDelugeVeil(id.Number);
                    break;
            }
        }

        /// <summary>
        /// Without Editors nothing opens. Only the listed types have an editor: MAIN_BKU, BKU_HEAD,
        /// KL_HEAD, SENSOR_HEAD and ZONE_HEAD fall through silently. Device editors take the id's
        /// Address, while area, zone and deluge veil editors take its Number.
        /// </summary>
        private void Edit(IConfTreeItem item)
        {
            if (Editors == null)
                return;

            switch (item.Id.Type)
            {
                case ConfTreeItemType.CONFIGURATION:
                    Editors?.OpenConfigurationSettingEditor();
                    break;

                case ConfTreeItemType.DEVICE_HEAD:
                    // The DEVICE_HEAD node opens the master BKU editor, which takes no address.
                    Editors?.OpenMasterBKUEditor();
                    break;

                case ConfTreeItemType.BKU:
                    Editors?.OpenBKUEditor(item.Id.Address);
                    break;

                case ConfTreeItemType.KL:
                    Editors?.OpenKLEditor(item.Id.Address);
                    break;

                case ConfTreeItemType.SENSOR:
                    Editors?.OpenSensorEditor(item.Id.Address);
                    break;

                case ConfTreeItemType.AREA_HEAD:
                    // Переходим к списку Областей
                    Editors?.OpenMasterAreaEditor();
                    break;

                case ConfTreeItemType.AREA:
                    Editors?.OpenAreaEditor(item.Id.Number);
                    break;

                case ConfTreeItemType.ZONE:
                    Editors?.OpenZoneEditor(item.Id.Number);
                    break;

                // The deluge veil header opens the list-level editor, in the same way as AREA_HEAD
                // above.
                case ConfTreeItemType.DELUGE_VEIL_HEAD:
                    Editors?.OpenMasterDelugeVeilEditor();
                    break;

                case ConfTreeItemType.DELUGE_VEIL:
                    Editors?.OpenDelugeVeilEditor(item.Id.Number);
                    break;
            }
        }
    }
}
