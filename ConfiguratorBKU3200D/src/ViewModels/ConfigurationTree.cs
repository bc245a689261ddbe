/*
 * Keeps a tree of ConfTreeItem nodes that mirrors an IConfiguration: a root with fixed heads for
 * devices, areas with zones, and deluge veils. Setting Configuration empties the tree and detaches
 * from the old configuration. It then replays every existing object through the same Added
 * handlers that later serve live events, and subscribes to the new configuration's events so
 * changes update the tree node by node. Four dictionaries index the nodes by device address or
 * number. The handlers use them to find a parent, and Get uses them to resolve an id. A child's
 * handler indexes its parent's entry directly, so the parent must be added first or a
 * KeyNotFoundException is thrown.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;

using System.Windows.Data;

namespace ConfiguratorBKU3200D.ViewModels
{
    class ConfigurationTree : NotifyPropertyChanged
    {
        protected ConfTreeItem root;
        protected ConfTreeItem deviceRoot;
        protected ConfTreeItem areaRoot;
        protected ConfTreeItem delugeVeilRoot;

        /// <summary>
        /// One sorter instance is set as CustomSort on the default collection view of every node
        /// that has children. A bound view therefore shows children sorted, while Childs itself
        /// keeps insertion order.
        /// </summary>
        protected ConfiguratorBKU3200D.Models.ConfTreeItemSorter sorter = new ConfTreeItemSorter();

        /// <summary>
        /// Main BKUs, slave BKUs, KLs and sensors all share this map. Add throws on a repeated key,
        /// so their addresses must be distinct across all levels.
        /// </summary>
        protected Dictionary<DeviceAddress, ConfTreeItem> deviceNodes = new Dictionary<DeviceAddress, ConfTreeItem>();
        protected Dictionary<int, ConfTreeItem> areaNodes = new Dictionary<int, ConfTreeItem>();
        /// <summary>
        /// Zones are keyed by zone number alone, not by area, so two zones with the same number in
        /// different areas would collide on Add.
        /// </summary>
        protected Dictionary<int, ConfTreeItem> zoneNodes = new Dictionary<int, ConfTreeItem>();
        protected Dictionary<int, ConfTreeItem> delugeVeilNodes = new Dictionary<int, ConfTreeItem>();

        /// <summary>
        /// Holds only the root, and only while a configuration is set. It is empty otherwise.
        /// </summary>
        public ObservableCollection<IConfTreeItem> Items { get; protected set; } = new ObservableCollection<IConfTreeItem>();

        protected IConfiguration configuration;
        public IConfiguration Configuration
        {
            get
            {
                return configuration;
            }
            set
            {
                // The maps and the head nodes' children are emptied before the new configuration
                // is replayed, so no node from the previous configuration survives. The heads
                // themselves stay attached to the root.
                deviceNodes.Clear();
                areaNodes.Clear();
                zoneNodes.Clear();
                delugeVeilNodes.Clear();
                
                ClearItem(areaRoot);
                ClearItem(deviceRoot);
                ClearItem(delugeVeilRoot);
                ClearItem(areaRoot);

                root.Name = String.Empty;

                Items.Clear();

                

                // Detaching the old handlers stops the previous configuration from changing this
                // tree after the switch.
                if (configuration != null)
                {
                    configuration.AreaAdded -= Configuration_AreaAdded;
                    configuration.AreaRemoved -= Configuration_AreaRemoved;

                    configuration.ZoneAdded -= Configuration_ZoneAdded;
                    configuration.ZoneRemoved -= Configuration_ZoneRemoved;

                    configuration.BKUAdded -= Configuration_BKUAdded;
                    configuration.BKURemoved -= Configuration_BKURemoved;

                    configuration.KLAdded -= Configuration_KLAdded;
                    configuration.KLRemoved -= Configuration_KLRemoved;

                    configuration.SensorAdded -= Configuration_SensorAdded;
                    configuration.SensorRemoved -= Configuration_SensorRemoved;

                    configuration.DelugeVeilAdded -= Configuration_DelugeVeilAdded;
                    configuration.DelugeVeilRemoved -= Configuration_DelugeVeilRemoved;

                    configuration.AreaDescriptionChanged -= AreaDescChanged;
                    configuration.ZoneDescriptionChanged -= ZoneDescChanged;
                    configuration.BKUDescriptionChanged -= BKUDescChanged;
                    configuration.KLDescriptionChanged -= KLDescChanged;
                    configuration.SensorDescriptionChanged -= SensorDescChanged;
                    configuration.DelugeVeilDescriptionChanged -= DelugeVeilDescChanged;

                    configuration.NameChanged -= Configuration_NameChanged;
                }

                configuration = value;

                if (configuration != null)
                {
                    // Order matters: each main BKU node must exist before its slaves, each slave
                    // before its KLs, and each KL before its sensors, because every handler looks
                    // up its parent by address.
                    foreach (var i in configuration.MasterBKUs)
                    {
                        Configuration_BKUAdded(i);

                        foreach (var j in i.BKUs)
                        {
                            Configuration_BKUAdded(j);
                            foreach (var k in j.KLs)
                            {
                                Configuration_KLAdded(k);

                                foreach (var sensor in k.Sensors)
                                {
                                    Configuration_SensorAdded(sensor);
                                }
                            }
                        }

                        // The KLs attached directly to the main BKU are added after its slaves.
                        // Their parent is the main BKU node already created above.
                        foreach (var kl in i.KLs)
                        {
                            Configuration_KLAdded(kl);

                            foreach (var sensor in kl.Sensors)
                            {
                                Configuration_SensorAdded(sensor);
                            }
                        }

                    }



                    // Each area is added before its zones, because the zone handler indexes
                    // areaNodes by the zone's area number.
                    foreach (var i in configuration.Areas)
                    {
                        Configuration_AreaAdded(i);

                        foreach (var j in i.Zones)
                        {
                            Configuration_ZoneAdded(j);
                        }
                    }

                    foreach (var i in configuration.DelugeVeils)
                    {
                        Configuration_DelugeVeilAdded(i);
                    }

                    // The root is published only after the whole tree is built.
                    Items.Add(root);
                    root.Name = configuration.Info.Name;


                    // Subscribing after the replay means each existing object is added exactly
                    // once, by the loops above.
                    configuration.AreaAdded += Configuration_AreaAdded;
                    configuration.AreaRemoved += Configuration_AreaRemoved;

                    configuration.ZoneAdded += Configuration_ZoneAdded;
                    configuration.ZoneRemoved += Configuration_ZoneRemoved;

                    configuration.BKUAdded += Configuration_BKUAdded;
                    configuration.BKURemoved += Configuration_BKURemoved;

                    configuration.KLAdded += Configuration_KLAdded;
                    configuration.KLRemoved += Configuration_KLRemoved;

                    configuration.SensorAdded += Configuration_SensorAdded;
                    configuration.SensorRemoved += Configuration_SensorRemoved;

                    configuration.DelugeVeilAdded += Configuration_DelugeVeilAdded;
                    configuration.DelugeVeilRemoved += Configuration_DelugeVeilRemoved;

                    configuration.AreaDescriptionChanged += AreaDescChanged;
                    configuration.ZoneDescriptionChanged += ZoneDescChanged;
                    configuration.BKUDescriptionChanged += BKUDescChanged;
                    configuration.KLDescriptionChanged += KLDescChanged;
                    configuration.SensorDescriptionChanged += SensorDescChanged;
                    configuration.DelugeVeilDescriptionChanged += DelugeVeilDescChanged;

                    configuration.NameChanged += Configuration_NameChanged;


                }
            }
        }

        public ConfigurationTree()
        {
            // Builds the fixed skeleton: the root and three head nodes that persist across
            // configuration changes. Their order under the root is devices, areas, then deluge
            // veils.
            root = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.CONFIGURATION
                },
                Name = "Конфигурация",
            };
         
            areaRoot = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.AREA_HEAD
                },

                Parent = root,
                Name = "Области и зоны"
            };


            ((ListCollectionView)CollectionViewSource.GetDefaultView(areaRoot.Childs)).CustomSort = sorter;

            deviceRoot = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.DEVICE_HEAD
                },


                Parent = root,
                Name = "Устройства"
            };

            ((ListCollectionView)CollectionViewSource.GetDefaultView(deviceRoot.Childs)).CustomSort = sorter;

            delugeVeilRoot = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.DELUGE_VEIL_HEAD
                },

                Parent = root,
                Name = "Дренчерые завесы"
            };

            ((ListCollectionView)CollectionViewSource.GetDefaultView(delugeVeilRoot.Childs)).CustomSort = sorter;

            root.Childs.Add(deviceRoot);
            root.Childs.Add(areaRoot);
            root.Childs.Add(delugeVeilRoot);

        }

        /// <summary>
        /// The text argument is not used. The name is reread from configuration.Info.
        /// </summary>
        private void Configuration_NameChanged(string text)
        {
            root.Name = configuration.Info.Name;
        }

        /// <summary>
        /// The sensor, KL and BKU handlers all write into the shared deviceNodes map. An address
        /// with no node throws KeyNotFoundException.
        /// </summary>
        private void SensorDescChanged(DeviceAddress address, string description)
        {
            deviceNodes[address].Description = description;
        }

        private void KLDescChanged(DeviceAddress address, string description)
        {
            deviceNodes[address].Description = description;
        }

        private void BKUDescChanged(DeviceAddress address, string description)
        {
            deviceNodes[address].Description = description;
        }

        private void AreaDescChanged(int number, string description)
        {
            areaNodes[number].Description = description;
        }

        private void ZoneDescChanged(int number, string description)
        {
            zoneNodes[number].Description = description;
        }

        private void DelugeVeilDescChanged(int number, string description)
        {
            delugeVeilNodes[number].Description = description;
        }

        /// <summary>
        /// Resolves an id to its node. Head types map to the fixed nodes, device types look up by
        /// Address, and zones, areas and deluge veils look up by Number. A missing key or an
        /// unlisted type returns null rather than throwing. Because the device lookup goes by
        /// address, a MAIN_BKU id finds a node that was created with type BKU.
        /// </summary>
        public IConfTreeItem Get(IConfTreeItemId id)
        {
            switch (id.Type)
            {
                case ConfTreeItemType.CONFIGURATION:
                    return root;

                case ConfTreeItemType.DEVICE_HEAD:
                    return deviceRoot;

                case ConfTreeItemType.DELUGE_VEIL_HEAD:
                    return delugeVeilRoot;

                case ConfTreeItemType.AREA_HEAD:
                    return areaRoot;

                case ConfTreeItemType.MAIN_BKU:
                case ConfTreeItemType.BKU:
                case ConfTreeItemType.KL:
                case ConfTreeItemType.SENSOR:
                    if (!deviceNodes.ContainsKey(id.Address)) return null;
                    return deviceNodes[id.Address];

                case ConfTreeItemType.ZONE:
                    if (!zoneNodes.ContainsKey(id.Number)) return null;
                    return zoneNodes[id.Number];

                case ConfTreeItemType.AREA:
                    if (!areaNodes.ContainsKey(id.Number)) return null;
                    return areaNodes[id.Number];

                case ConfTreeItemType.DELUGE_VEIL:
                    if (!delugeVeilNodes.ContainsKey(id.Number)) return null;
                    return delugeVeilNodes[id.Number];

            }

            return null;
           
        }
        /// <summary>
        /// The KLA part of the sensor's address keys its parent KL node.
        /// </summary>
        private void Configuration_SensorRemoved(ISensor sensor)
        {
            ConfTreeItem parent = deviceNodes[sensor.Address.KLA];
            ConfTreeItem item = deviceNodes[sensor.Address];

            parent.Childs.Remove(item);
            deviceNodes.Remove(sensor.Address);
        }
        /// <summary>
        /// The parent KL node must already exist. A sensor with number 3 is named "3" followed by
        /// its type name. No sorter is set because sensor nodes get no children here.
        /// </summary>
        private void Configuration_SensorAdded(ISensor sensor)
        {
            ConfTreeItem parent = deviceNodes[sensor.Address.KLA];

            ConfTreeItem newItem = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.SENSOR,
                    Address = sensor.Address
                },
                Parent = parent,
                Name = $"{sensor.Number} {sensor.Type.Name}",
                Description = sensor.Description
            };

            // Add throws on a duplicate address before the node is attached, so the parent is left
            // unchanged.
            deviceNodes.Add(sensor.Address, newItem);
            parent.Childs.Add(newItem);
        }
        /// <summary>
        /// The BKUA part of the KL's address keys its parent BKU node.
        /// </summary>
        private void Configuration_KLRemoved(IKL kl)
        {
            ConfTreeItem parent = deviceNodes[kl.Address.BKUA];
            ConfTreeItem item = deviceNodes[kl.Address];

            parent.Childs.Remove(item);
            deviceNodes.Remove(kl.Address);
        }
        /// <summary>
        /// Like sensors, KLs need their parent BKU node to exist first. A sorter is set because
        /// sensors are added beneath them.
        /// </summary>
        private void Configuration_KLAdded(IKL kl)
        {
            ConfTreeItem parent = deviceNodes[kl.Address.BKUA];

            ConfTreeItem newItem = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.KL,
                    Address = kl.Address
                },
                Parent = parent,
                Name = $"{ kl.Number} {kl.Type.Name}",
                Description = kl.Description
            };

            ((ListCollectionView)CollectionViewSource.GetDefaultView(newItem.Childs)).CustomSort = sorter;

            deviceNodes.Add(kl.Address, newItem);
            parent.Childs.Add(newItem);
        }

        /// <summary>
        /// Slave BKUs sit under their main BKU node, found through the MainBKUA part of the
        /// address. Every other mode sits directly under the device head.
        /// </summary>
        private void Configuration_BKURemoved(IBKU bku)
        {
            ConfTreeItem parent=deviceRoot;
            if (bku.Mode == BKUMode.SLAVE)
            {
                parent = deviceNodes[bku.Address.MainBKUA];
            }
            ConfTreeItem item = deviceNodes[bku.Address];

            parent.Childs.Remove(item);
            deviceNodes.Remove(bku.Address);

        }

        /// <summary>
        /// The parent is chosen as in removal. For example, slave BKU number 2 is named "2 (slave)"
        /// followed by its type name, because the enum name SLAVE is lowercased.
        /// </summary>
        private void Configuration_BKUAdded(IBKU bku)
        {
            ConfTreeItem parent = deviceRoot;
            if (bku.Mode == BKUMode.SLAVE)
            {
                parent = deviceNodes[bku.Address.MainBKUA];
            }

            // Every BKU node, main or slave, gets type BKU, so nodes built here never carry
            // MAIN_BKU.
            ConfTreeItem newItem = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.BKU,
                    Address = bku.Address
                },
                Parent = parent,
                Name = $"{bku.Number} ({Enum.GetName(typeof(BKUMode), bku.Mode).ToLower()}) {bku.Type.Name}",
                Description = bku.Description
            };

            ((ListCollectionView)CollectionViewSource.GetDefaultView(newItem.Childs)).CustomSort = sorter;

            deviceNodes.Add(bku.Address, newItem);
            parent.Childs.Add(newItem);
        }

        private void Configuration_ZoneRemoved(IZone zone)
        {
            ConfTreeItem parent = areaNodes[zone.Area];
            ConfTreeItem item = zoneNodes[zone.Number];

            zoneNodes.Remove(zone.Number);
            parent.Childs.Remove(item);
        }

        /// <summary>
        /// The zone's Area number selects the parent area node. Zone 5 is named "Зона 5".
        /// </summary>
        private void Configuration_ZoneAdded(IZone zone)
        {
            ConfTreeItem parent = areaNodes[zone.Area];

            ConfTreeItem newItem = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.ZONE,
                    Number = zone.Number
                },
                Parent = parent,
                Name = $"Зона {zone.Number}",
                Description = zone.Description
            };

            zoneNodes.Add(zone.Number, newItem);
            parent.Childs.Add(newItem);
        }

        private void Configuration_AreaRemoved(IArea area)
        {
            ConfTreeItem item = areaNodes[area.Number];

            areaRoot.Childs.Remove(item);
            areaNodes.Remove(area.Number);
        }

        /// <summary>
        /// Areas always hang under the area head and get a sorter for their zones.
        /// </summary>
        private void Configuration_AreaAdded(IArea area)
        {
            ConfTreeItem newItem = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.AREA,
                    Number = area.Number
                },
                Parent = areaRoot,
                Name = $"Область {area.Number}",
                Description = area.Description
            };

            ((ListCollectionView)CollectionViewSource.GetDefaultView(newItem.Childs)).CustomSort = sorter;

            areaNodes.Add(area.Number, newItem);
            areaRoot.Childs.Add(newItem);

        }

        private void Configuration_DelugeVeilRemoved(IDelugeVeil delugeVeil)
        {
            ConfTreeItem item = delugeVeilNodes[delugeVeil.Number];

            delugeVeilNodes.Remove(delugeVeil.Number);
            delugeVeilRoot.Childs.Remove(item);
        }

        /// <summary>
        /// Both GetViewName overloads include the description, so the name fixes the description
        /// from the moment of creation. DelugeVeilDescChanged later updates only Description, not
        /// the name.
        /// </summary>
        private void Configuration_DelugeVeilAdded(IDelugeVeil delugeVeil)
        {
            ConfTreeItem newItem = new ConfTreeItem()
            {
                Id = new ConfTreeItemId()
                {
                    Type = ConfTreeItemType.DELUGE_VEIL,
                    Number = delugeVeil.Number
                },
                Parent = delugeVeilRoot,
                Name = "Дренчер " + GetViewName(delugeVeil),
                Description = delugeVeil.Description
            };

            delugeVeilNodes.Add(delugeVeil.Number, newItem);
            delugeVeilRoot.Childs.Add(newItem);
        }

        /// <summary>
        /// Depth-first: children are emptied before they are detached. ToArray takes a snapshot so
        /// that removing from Childs does not break the loop. The item itself is kept.
        /// </summary>
        private void ClearItem(IConfTreeItem item)
        {
            foreach(var i in item.Childs.ToArray())
            {
                ClearItem(i);
                item.Childs.Remove(i);
            }
        }

        private string GetViewName(IDevice device)
        {
            return $"{device.Address} {device.Type.Name} {device.Description}";
        }

        private string GetViewName(ILocation location)
        {
            return $"{location.Number} {location.Description}";
        }
    }
}
