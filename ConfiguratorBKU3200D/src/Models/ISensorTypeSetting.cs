/*
 * Sensor type flags for external and external-output use, plus slave sensor and slave zone counts.
 */
namespace ConfiguratorBKU3200D.Models {
    interface ISensorTypeSetting : IDeviceTypeSetting
    {
        bool IsExternal { get; }
        bool IsExternalOutput { get; }

        int NumSlaveSensors { get; }
        int NumSlaveZones { get; }
    }
}
