/*
 * Holds a deluge veil's number and description with two sets of links: its slave sensors, keyed
 * and ordered by address, and its master zones, ordered by number. Links change only on this side;
 * the linked sensor's or zone's own sets are not touched here.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Deluge veil, driven by its slave sensors and owned by its master zones.
    /// </summary>
    internal class DelugeVeil : IDelugeVeil
    {
        public int Number { get; protected set; }
        public string Description { get; set; } = string.Empty;

        protected SortedDictionary<DeviceAddress, ISensor> slaveSensors = new SortedDictionary<DeviceAddress, ISensor>();
        protected SortedDictionary<int, IZone> masterZones = new SortedDictionary<int, IZone>();

        public IEnumerable<ISensor> SlaveSensors => slaveSensors.Values;
        public IEnumerable<IZone> MasterZones => masterZones.Values;

        public int CountSlaveSensors => slaveSensors.Count;
        public int CountMasterZones => masterZones.Count;

        public DelugeVeil(int number)
        {
            Number = number;
        }

        /// <summary>
        /// Adding a key that is present replaces the entry instead of throwing; removing one that
        /// is absent does nothing.
        /// </summary>
        public void AddSlaveSensor(Sensor sensor) => slaveSensors[sensor.Address] = sensor;
        public void RemoveSlaveSensor(Sensor sensor) => slaveSensors.Remove(sensor.Address);
        public void AddMasterZone(Zone zone) => masterZones[zone.Number] = zone;
        public void RemoveMasterZone(Zone zone) => masterZones.Remove(zone.Number);

        public bool ContainsSlaveSensors(ISensor sensor) => slaveSensors.ContainsKey(sensor.Address);
        public bool ContainsMasterZone(IZone zone) => masterZones.ContainsKey(zone.Number);

        public override string ToString()
        {
            return $"Дренчерная завеса {Number} {Description}";
        }
    }
}
