/*
 * Pairs a firmware id with an integer start address.
 */
namespace ConfiguratorBKU3200D.Models {
    interface IFirmwareInfo {
        int Id { get; }
        int StartAddress { get; }
    }
}
