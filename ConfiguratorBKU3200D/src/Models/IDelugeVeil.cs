/*
 * A numbered deluge veil linked to slave sensors and master zones, with membership tests and
 * counts.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface IDelugeVeil : ILocation
    {
        bool ContainsSlaveSensors(ISensor sensor);
        bool ContainsMasterZone(IZone zone);

        int CountSlaveSensors { get; }
        int CountMasterZones { get; }

        IEnumerable<ISensor> SlaveSensors { get; }
        IEnumerable<IZone> MasterZones { get; }
    }
}
