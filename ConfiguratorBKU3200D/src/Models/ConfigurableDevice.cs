/*
 * Builds a selectable tree of BKU devices from a configuration and keeps it in step with the
 * configuration's BKUAdded and BKURemoved events. Master BKUs sit at the root in Items, and slave
 * BKUs are placed under the node whose address equals their MainBKUA. Every node is also kept in a
 * flat dictionary by address for lookups. Selecting a node deselects selected nodes of other
 * master groups and pushes the new state down to its children. GetConfigurableDevices then
 * collects the selected addresses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ConfiguratorBKU3200D.Models
{
    internal class ConfigurableDevice : NotifyPropertyChanged, IConfigurableDevice
    {
        public string Name { get; set; }

        public DeviceAddress Address { get; set; }

        public ObservableCollection<IConfigurableDevice> Childs { get; protected set; }

        protected bool isSelected;
        /// <summary>
        /// Raising PropertyChanged only on a real change stops parent and child selection updates
        /// from re-triggering each other without end.
        /// </summary>
        public bool IsSelected
        {
            get => isSelected;
            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        public ConfigurableDevice(string name, DeviceAddress address)
        {
            Name = name;
            Address = address;
            Childs = new ObservableCollection<IConfigurableDevice>();
        }
    }

    /// <summary>
    /// Owns one ConfigurableDevice per BKU address; the dictionary and the root collection must be
    /// changed together so lookups and the displayed tree agree.
    /// </summary>
    internal class TreeConfigurableDevices
    {
        protected IConfiguration configuration;
        protected ConfigurableDeviceSorter sorter = new ConfigurableDeviceSorter();
        protected Dictionary<DeviceAddress, ConfigurableDevice> items = new Dictionary<DeviceAddress, ConfigurableDevice>();

        public IEnumerable<IConfigurableDevice> AllItems => items.Values;
        public ObservableCollection<IConfigurableDevice> Items { get; protected set; } = new ObservableCollection<IConfigurableDevice>();

        /// <summary>
        /// The custom sorter affects only the default collection view used for display; Items
        /// itself keeps insertion order.
        /// </summary>
        public TreeConfigurableDevices()
        {
            (CollectionViewSource.GetDefaultView(Items) as ListCollectionView).CustomSort = sorter;
        }
        /// <summary>
        /// Assigning a configuration rebuilds the tree from scratch, even when the same
        /// configuration is assigned again. Each master is added before its slaves because adding a
        /// slave looks up its master's node by MainBKUA and would throw KeyNotFoundException if the
        /// master were absent. Event handlers move from the old configuration to the new one, and a
        /// null value leaves the tree empty and unsubscribed.
        /// </summary>
        public IConfiguration Configuration
        {
            get => configuration;
            set
            {
                Clear();
                if (configuration != null)
                {
                    configuration.BKUAdded -= Configuration_BKUAdded;
                    configuration.BKURemoved -= Configuration_BKURemoved;
                }
                configuration = value;
                if (configuration != null)
                {
                    foreach (var masterBKU in configuration.MasterBKUs)
                    {
                        Configuration_BKUAdded(masterBKU);
                        foreach (var bku in masterBKU.BKUs)
                        {
                            Configuration_BKUAdded(bku);
                        }
                    }
                    configuration.BKUAdded += Configuration_BKUAdded;
                    configuration.BKURemoved += Configuration_BKURemoved;
                }
            }
        }

        /// <summary>
        /// Unhooks the node's selection handler, detaches it from its parent's Childs for a slave
        /// or from the root list otherwise, and finally drops it from the address dictionary. It
        /// throws KeyNotFoundException if the address was never added.
        /// </summary>
        private void Configuration_BKURemoved(IBKU bku)
        {
            var item = items[bku.Address];
            item.PropertyChanged -= Item_PropertyChanged;
            if (bku.Mode == BKUMode.SLAVE)
            {
                items[bku.Address.MainBKUA].Childs.Remove(item);
            }
            else
            {
                Items.Remove(item);
            }
            items.Remove(bku.Address);
        }

        /// <summary>
        /// The display name joins the type name, the number and the lower-cased mode name. Each
        /// node's child view gets the same sorter so children appear sorted too. A duplicate
        /// address throws from Dictionary.Add before the node is attached anywhere.
        /// </summary>
        private void Configuration_BKUAdded(IBKU bku)
        {
            var item = new ConfigurableDevice($"{bku.Type.Name} {bku.Number} ({Enum.GetName(typeof(BKUMode), bku.Mode).ToLower()})", bku.Address);
            (CollectionViewSource.GetDefaultView(item.Childs) as ListCollectionView).CustomSort = sorter;
            item.PropertyChanged += Item_PropertyChanged;
            items.Add(bku.Address, item);
            if (bku.Mode == BKUMode.SLAVE)
            {
                items[bku.Address.MainBKUA].Childs.Add(item);
            }
            else
            {
                Items.Add(item);
            }
        }

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(IConfigurableDevice.IsSelected))
            {
                ItemSelectionChanged(sender as IConfigurableDevice);
            }
        }

        public bool Contains(DeviceAddress address)
        {
            return items.ContainsKey(address);
        }
        public IConfigurableDevice GetItem(DeviceAddress address)
        {
            if (!Contains(address))
            {
                throw new Exception($"Не найдено устройство с адресом {address}");
            }
            return items[address];
        }

        /// <summary>
        /// Walks roots in Items order and, after each selected root, appends its selected children.
        /// For example, master A selected with slaves B selected and C not selected yields A then
        /// B.
        /// </summary>
        public IEnumerable<DeviceAddress> GetConfigurableDevices()
        {
            var configurableDevices = new List<DeviceAddress>();
            foreach (var item in Items)
            {
                if (item.IsSelected)
                {
                    configurableDevices.Add(item.Address);
                }
                foreach (var child in item.Childs.Where(i => i.IsSelected))
                {
                    configurableDevices.Add(child.Address);
                }
            }
            return configurableDevices;
        }
        /// <summary>
        /// Handlers are detached before the dictionary is cleared, so discarded nodes no longer
        /// call back into this tree.
        /// </summary>
        private void Clear()
        {
            foreach (var item in items.Values)
            {
                item.PropertyChanged -= Item_PropertyChanged;
            }
            items.Clear();
            foreach (var item in Items)
            {
                item.Childs.Clear();
            }
            Items.Clear();
        }

        /// <summary>
        /// Runs after a node's IsSelected changes. Setting each child's IsSelected raises the
        /// child's own PropertyChanged, so the same logic runs again one level down.
        /// </summary>
        private void ItemSelectionChanged(IConfigurableDevice configurableDevice)
        {
            if (configurableDevice.IsSelected)
            {
                // Keeps selection within one master group: selecting a node deselects every
                // selected node whose MainBKUA differs from its own.
                foreach (var item in AllItems.Where(i => i.IsSelected && i.Address.MainBKUA != configurableDevice.Address.MainBKUA))
                {
                    item.IsSelected = false;
                }
            }
            foreach (var child in configurableDevice.Childs)
            {
                child.IsSelected = configurableDevice.IsSelected;
            }
        }
    }
}
