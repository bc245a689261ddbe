/*
 * Gives, for one firmware generation, the register addresses and constants used when transferring
 * a configuration, firmware and events; implementations supply the values, so callers read every
 * address through it rather than fixing one map.
 */
namespace ConfiguratorBKU3200D.Models {
    /// <summary>
    /// Register map of the unit for the chosen firmware generation.
    /// </summary>
    interface IBKUEnvironment
    {
        BKUFirmwareVersion FirmwareVersion { get; }
        ushort ConfigurationLoadAddress { get; }
        ushort ConfigurationNameAddress { get; }
        ushort ConfigurationDateAddress { get; }
        ushort ConfigurationVerifyAddress { get; }
        ushort FirmwareLoadAddress { get; }
        ushort ReadXMLMBAdressCond { get; }
        ushort XMLLoadAddress { get; }
        int SizeEvent { get; }
        ushort MaxEventOneTime { get; }
        int ErrorCode { get; }
        ushort CountEventAddress { get; }
        ushort EventAddress { get; }
        ushort VerificationConfirmAddress { get; }
        ushort VerificationConfirmValue { get; }
    }
}
