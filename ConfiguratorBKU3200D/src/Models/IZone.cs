/*
 * A numbered zone with extinguishment and reduction delays and an area number, listing its
 * sensors, master sensors and deluge veils with membership tests and counts. Area is an int, not
 * an area reference.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface IZone : ILocation
    {
        int ExtinguishmentDelay { get; }
        int ReductionDelay { get; }
        int Area { get; }

        IEnumerable<ISensor> Sensors { get; }
        IEnumerable<ISensor> MasterSensors { get; }
        IEnumerable<IDelugeVeil> DelugeVeils { get; }

        bool ContainsSensor(ISensor sensor);
        bool ContainsMasterSensor(ISensor sensor);
        bool ContainsDelugeVeil(IDelugeVeil delugeVeil);

        int CountSensors { get; }
        int CountMasterSensors { get; }
        int CountDelugeVeils { get; }
    }
}
