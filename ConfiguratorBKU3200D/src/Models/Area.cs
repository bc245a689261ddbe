/*
 * Models an area that holds zones keyed by their numbers, along with a description and a starts
 * count. Zones live in a sorted dictionary, so Zones enumerates them in ascending number order and
 * each number can appear only once. AddZone rejects a repeated number with an IOException. Two
 * areas compare equal when their Numbers match, and the hash code is built from the same Number.
 */
using System.Collections.Generic;
using System.IO;

namespace ConfiguratorBKU3200D.Models
{
    internal class Area : IArea, ILocation
    {
        public int Number { get; protected set; }
        public string Description { get; set; } = string.Empty;
        public int NumberStarts { get; set; }
        public int CountZones => zones.Count;
        public IEnumerable<IZone> Zones => zones.Values;
        /// <summary>
        /// Keyed by zone number, so CountZones and Zones always reflect exactly what AddZone and
        /// RemoveZone have left here, in ascending key order.
        /// </summary>
        protected SortedDictionary<int, IZone> zones = new SortedDictionary<int, IZone>();

        public Area(int number, int numberStarts)
        {
            Number = number;
            NumberStarts = numberStarts;
        }
        public void AddZone(IZone zone)
        {
            if (!zones.ContainsKey(zone.Number))
            {
                zones.Add(zone.Number, zone);
            }
            else
            {
                throw new IOException($"Область {Number} уже содержит зону {zone.Number}");
            }
        }

        public bool RemoveZone(int number)
        {
            return zones.Remove(number);
        }

        public bool ContainsZone(int number)
        {
            return zones.ContainsKey(number);
        }
        public override string ToString()
        {
            return $"Область {Number} {Description}";
        }

        public override bool Equals(object obj)
        {
            return obj is IArea area && area.Number == Number;
        }

        /// <summary>
        /// Hashing Number alone gives equal areas equal hash codes, as Equals requires when areas
        /// are used as dictionary or set keys.
        /// </summary>
        public override int GetHashCode()
        {
            return Number.GetHashCode();
        }
    }
}
