/*
 * Exposes the limits and catalogs a configuration relies on: number ranges for areas, zones and
 * deluge veils, per-location settings, default and per-type settings for BKUs, KLs and sensors,
 * and the device, external output and external input type lists.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface IConfigurationSetting
    {
        uint MaxNumberMSensorsBKU { get; }
        int DescriptionLenght { get; }

        Range RangeAreas { get; }
        Range RangeZones { get; }
        Range RangeDelugeVeils { get; }

        AreaSetting AreaSettings { get; }
        ZoneSetting ZoneSettings { get; }
        DelugeVeilSetting DelugeVeilSettings { get; }

        BKUTypeSetting DefaultBKUTypeSetting { get; }
        KLTypeSetting DefaultKLTypeSetting { get; }
        SensorTypeSetting DefaultSensorTypeSetting { get; }

        IEnumerable<IDeviceTypeInfo> DeviceTypes { get; }
        IEnumerable<IExternalOuputTypeInfo> ExternalOuputType { get; }
        IEnumerable<IExternalInputTypeInfo> ExternalInputType { get; }
        IEnumerable<BKUTypeSetting> BKUSettings { get; }
        IEnumerable<KLTypeSetting> KLSettings { get; }
        IEnumerable<SensorTypeSetting> SensorSettings { get; }

        /// <summary>
        /// Takes the same int type value that the IConfiguration Add methods receive.
        /// </summary>
        IDeviceTypeInfo GetDeviceTypeInfo(int type);
    }
}
