/*
 * Keeps a zone's number, area number, delays and description, and three sets: its sensors and the
 * master sensors acting on it, keyed and ordered by DeviceAddress, and its deluge veils, ordered
 * by number. The Add methods use the indexer, so adding a present key replaces the entry, and the
 * Remove methods ignore an absent one; unlike Sensor, neither reports a change. The linked
 * objects' own sets are not updated here.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Zone inside an area. It holds its own sensors, the external sensors that act on it and its
    /// deluge veils, each in ascending order.
    /// </summary>
    internal class Zone : IZone
    {
        public int Number { get; protected set; }
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// The owning area is held by number, and setting it changes nothing else in this class.
        /// </summary>
        public int Area { get; set; }
        public int ExtinguishmentDelay { get; set; }
        public int ReductionDelay { get; set; }

        protected SortedDictionary<DeviceAddress, ISensor> sensors = new SortedDictionary<DeviceAddress, ISensor>();
        protected SortedDictionary<DeviceAddress, ISensor> masterSensors = new SortedDictionary<DeviceAddress, ISensor>();
        protected SortedDictionary<int, IDelugeVeil> delugeVeils = new SortedDictionary<int, IDelugeVeil>();

        public IEnumerable<ISensor> Sensors => sensors.Values;
        public IEnumerable<ISensor> MasterSensors => masterSensors.Values;
        public IEnumerable<IDelugeVeil> DelugeVeils => delugeVeils.Values;

        public int CountSensors => sensors.Count;
        public int CountMasterSensors => masterSensors.Count;
        public int CountDelugeVeils => delugeVeils.Count;

        /// <summary>
        /// Number is set here; sensors and deluge veils key their links to the zone by it.
        /// </summary>
        public Zone(int area, int zone, int extinguishmentDelay, int reductionDelay)
        {
            Area = area;
            Number = zone;
            ExtinguishmentDelay = extinguishmentDelay;
            ReductionDelay = reductionDelay;
        }

        public void AddSensor(Sensor sensor) => sensors[sensor.Address] = sensor;

        /// <summary>
        /// A sensor that is not in the zone is ignored.
        /// </summary>
        public void RemoveSensor(ISensor sensor) => sensors.Remove(sensor.Address);

        public void AddMasterSensor(Sensor sensor) => masterSensors[sensor.Address] = sensor;
        public void RemoveMasterSensor(Sensor sensor) => masterSensors.Remove(sensor.Address);
        /// <summary>
        /// Keyed by number, so a second veil with the same number replaces the first.
        /// </summary>
        public void AddDelugeVeil(DelugeVeil delugeVeil) => delugeVeils[delugeVeil.Number] = delugeVeil;
        public void RemoveDelugeVeil(DelugeVeil delugeVeil) => delugeVeils.Remove(delugeVeil.Number);

        public bool ContainsSensor(ISensor sensor) => sensors.ContainsKey(sensor.Address);
        public bool ContainsMasterSensor(ISensor sensor) => masterSensors.ContainsKey(sensor.Address);
        public bool ContainsDelugeVeil(IDelugeVeil delugeVeil) => delugeVeils.ContainsKey(delugeVeil.Number);

        public override string ToString()
        {
            return $"Зона {Number} {Description}";
        }
    }
}
