/*
 * Read-only name, description, version and device address of a configuration.
 */
namespace ConfiguratorBKU3200D.Models {
    interface IConfigurationInfo {
        byte DeviceAddress { get; }
        int Version { get; }
        string Name { get; }
        string Description { get; }
    }
}
