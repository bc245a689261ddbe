/*
 * Supplies the device addresses and fixed values used for device exchanges, choosing between two
 * address sets by FirmwareVersion. NEW is the default, and any other version selects the second
 * set. Every property except FirmwareVersion is computed when read, so changing the version
 * switches all dependent addresses at once.
 */
using System;

namespace ConfiguratorBKU3200D.Models
{
    class BKUEnvironment : IBKUEnvironment, ICloneable
    {
        public BKUFirmwareVersion FirmwareVersion { get; set; } = BKUFirmwareVersion.NEW;
        public ushort ConfigurationLoadAddress { get => 3476; }

        /// <summary>
        /// For example, NEW puts the name at 1446 and any other version puts it at 2346. The date,
        /// verify, firmware and XML addresses follow the same pattern.
        /// </summary>
        public ushort ConfigurationNameAddress { get => FirmwareVersion == BKUFirmwareVersion.NEW ? (ushort)1446 : (ushort)2346; }
        public ushort ConfigurationDateAddress { get => FirmwareVersion == BKUFirmwareVersion.NEW ? (ushort)1466 : (ushort)2366; }
        public ushort ConfigurationVerifyAddress { get => FirmwareVersion == BKUFirmwareVersion.NEW ? (ushort)977 : (ushort)1877; }

        public ushort FirmwareLoadAddress { get => FirmwareVersion == BKUFirmwareVersion.NEW ? (ushort)994 : (ushort)1877; }
        public ushort ReadXMLMBAdressCond { get => FirmwareVersion == BKUFirmwareVersion.NEW ? (ushort)418 : (ushort)1877; }
        public ushort XMLLoadAddress { get => FirmwareVersion == BKUFirmwareVersion.NEW ? (ushort)294 : (ushort)1877; }

        public int SizeEvent { get => 16; }
        public ushort MaxEventOneTime { get => 7; }
        public int ErrorCode { get => 0xFFFA; }
        public ushort CountEventAddress { get => 1; }
        public ushort EventAddress { get => 4; }
        public ushort VerificationConfirmAddress { get => 1486; }
        public ushort VerificationConfirmValue { get => 21845; }

        public object Clone()
        {
            // FirmwareVersion is the only stored state, so copying it reproduces every address.
            return new BKUEnvironment() { FirmwareVersion = FirmwareVersion };
        }
    }
}
