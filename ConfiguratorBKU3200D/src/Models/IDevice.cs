/*
 * Common read-only view of a numbered, typed, described and addressed device.
 */
namespace ConfiguratorBKU3200D.Models {
    interface IDevice {
        int Number { get; }
        IDeviceTypeInfo Type { get; }
        string Description { get; }
        DeviceAddress Address { get; }
    }
}
