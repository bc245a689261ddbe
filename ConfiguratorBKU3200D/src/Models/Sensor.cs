/*
 * Models a sensor on a line: its type, address, zone number, description and external input and
 * output parameters, plus four sets of links to other sensors, zones and deluge veils. Sensor
 * links are keyed by DeviceAddress, which SortedDictionary orders by main BKU, BKU, line and
 * sensor; zone and veil links are keyed by number. Each method changes only this sensor's side of
 * a link; the other object's matching set is not touched here.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Sensor on a line. Its links are kept in ascending order of address or number; the Add and
    /// Remove methods return whether the link changed.
    /// </summary>
    internal class Sensor : ISensor
    {
        public IDeviceTypeInfo Type { get; protected set; }
        public DeviceAddress Address { get; protected set; }
        /// <summary>
        /// The sensor number is the last part of the address, e.g. 4 for 1.2.3.4.
        /// </summary>
        public int Number => Address.Sensor;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// Held as a plain number, separate from the zone links below.
        /// </summary>
        public int Zone { get; set; }
        public IKL KL { get; protected set; }

        public string ExternalOuputTypeString { get; set; } = string.Empty;
        public byte ExternalOuputTypeId { get; set; }
        public int ExternalOuputZoneNumber { get; set; }
        public int ExternalOuputDelay { get; set; }

        public string ExternalInputTypeString { get; set; } = string.Empty;
        public byte ExternalInputTypeId { get; set; }
        public int ExternalInputZoneNumber { get; set; }
        public byte ExternalInputDelayReductionTime { get; set; }

        /// <summary>
        /// Keys compare by value through DeviceAddress.CompareTo, so a different object with the
        /// same address finds the same entry.
        /// </summary>
        protected SortedDictionary<DeviceAddress, ISensor> slaveSensors = new SortedDictionary<DeviceAddress, ISensor>();
        protected SortedDictionary<DeviceAddress, ISensor> masterSensors = new SortedDictionary<DeviceAddress, ISensor>();
        protected SortedDictionary<int, IZone> slaveZones = new SortedDictionary<int, IZone>();
        protected SortedDictionary<int, IDelugeVeil> masterDelugeVeils = new SortedDictionary<int, IDelugeVeil>();

        public IEnumerable<ISensor> SlaveSensors => slaveSensors.Values;
        public IEnumerable<ISensor> MasterSensors => masterSensors.Values;
        public IEnumerable<IZone> SlaveZones => slaveZones.Values;
        public IEnumerable<IDelugeVeil> MasterDelugeVeils => masterDelugeVeils.Values;

        public int CountSlaveSensors => slaveSensors.Count;
        public int CountMasterSensors => masterSensors.Count;
        public int CountSlaveZones => slaveZones.Count;
        public int CountMasterDelugeVeils => masterDelugeVeils.Count;

        public Sensor(KL kl, DeviceAddress address, IDeviceTypeInfo type)
        {
            KL = kl;
            Address = address;
            Type = type;
        }

        public bool AddSlaveSensor(Sensor sensor)
        {
            // Returns false and keeps the existing entry when the address is already linked.
            return Add(slaveSensors, sensor.Address, sensor);
        }

        public bool RemoveSlaveSensor(Sensor sensor)
        {
            // Returns false when the address was not linked.
            return slaveSensors.Remove(sensor.Address);
        }

        public bool AddMasterSensor(Sensor sensor)
        {
            return Add(masterSensors, sensor.Address, sensor);
        }

        public bool RemoveMasterSensor(Sensor sensor)
        {
            return masterSensors.Remove(sensor.Address);
        }

        public bool AddSlaveZone(Zone zone)
        {
            return Add(slaveZones, zone.Number, zone);
        }

        public bool RemoveSlaveZone(Zone zone)
        {
            return slaveZones.Remove(zone.Number);
        }

        public bool AddMasterDelugeVeil(DelugeVeil delugeVeil)
        {
            return Add(masterDelugeVeils, delugeVeil.Number, delugeVeil);
        }

        public bool RemoveMasterDelugeVeil(DelugeVeil delugeVeil)
        {
            return masterDelugeVeils.Remove(delugeVeil.Number);
        }

        /// <summary>
        /// Only the key is compared, so a sensor with the same address counts as linked even if it
        /// is another object.
        /// </summary>
        public bool ContainsSlaveSensor(ISensor sensor) => slaveSensors.ContainsKey(sensor.Address);
        public bool ContainsMasterSensor(ISensor sensor) => masterSensors.ContainsKey(sensor.Address);
        public bool ContainsSlaveZone(IZone zone) => slaveZones.ContainsKey(zone.Number);
        public bool ContainsMasterDelugeVeil(IDelugeVeil delugeVeil) => masterDelugeVeils.ContainsKey(delugeVeil.Number);

        /// <summary>
        /// Adds the link unless it is already there.
        /// </summary>
        protected static bool Add<TKey, TValue>(SortedDictionary<TKey, TValue> links, TKey key, TValue value)
        {
            // Checking first keeps the earlier value and gives a result instead of the
            // ArgumentException that Add throws on a duplicate key.
            if (links.ContainsKey(key))
            {
                return false;
            }
            links.Add(key, value);
            return true;
        }

        public override string ToString()
        {
            return $"{Type.Name} {Address} {Description}";
        }
    }
}
