/*
 * A sensor device on a KL, tied into four link kinds (slave sensors, master sensors, slave zones
 * and master deluge veils), each with a list, a membership test and a count. It also carries its
 * zone number and its external output and input settings.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface ISensor : IDevice
    {
        int Zone { get; }
        IKL KL { get; }

        IEnumerable<ISensor> SlaveSensors { get; }
        IEnumerable<ISensor> MasterSensors { get; }
        IEnumerable<IZone> SlaveZones { get; }
        IEnumerable<IDelugeVeil> MasterDelugeVeils { get; }

        bool ContainsSlaveSensor(ISensor sensor);
        bool ContainsMasterSensor(ISensor sensor);
        bool ContainsSlaveZone(IZone zone);
        bool ContainsMasterDelugeVeil(IDelugeVeil delugeVeil);

        int CountSlaveSensors { get; }
        int CountSlaveZones { get; }
        int CountMasterSensors { get; }
        int CountMasterDelugeVeils { get; }

        /// <summary>
        /// External output and input each have a type name, a byte type ID and a zone number;
        /// output adds an int delay, while input adds a byte reduction time.
        /// </summary>
        string ExternalOuputTypeString { get; }
        byte ExternalOuputTypeId { get; }
        int ExternalOuputZoneNumber { get; }
        int ExternalOuputDelay { get; }

        string ExternalInputTypeString { get; }
        byte ExternalInputTypeId { get; }
        int ExternalInputZoneNumber { get; }
        byte ExternalInputDelayReductionTime { get; }
    }
}
