/*
 * Adds the allowed sensor number range to a KL type setting.
 */
namespace ConfiguratorBKU3200D.Models {
    interface IKLTypeSetting : IDeviceTypeSetting
    {
        Range RangeSensors { get; }
    }
}
