/*
 * Defines the editable model of one configuration: a device tree of BKUs, KLs and sensors reached
 * by DeviceAddress, and numbered areas, zones and deluge veils reached by a plain int. Each item
 * kind has add, get, contains and remove members, and BKUs, KLs and sensors also have copy
 * members; links between items are made with attach and detach calls. Most mutations have a
 * matching event, so a listener can mirror the model without polling it. AddKL and AddSensor take
 * the chain of numbers from the main BKU downward, so every parent is named in each call.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface IConfiguration
    {
        /// <summary>
        /// Added and removed events come in pairs for each item kind, so a listener needs both to
        /// keep a mirrored collection in step.
        /// </summary>
        event Configuration.BKUChangedHandler BKUAdded;
        event Configuration.BKUChangedHandler BKURemoved;
        event Configuration.KLChangedHandler KLAdded;
        event Configuration.KLChangedHandler KLRemoved;
        event Configuration.SensorChangedHandler SensorAdded;
        event Configuration.SensorChangedHandler SensorRemoved;
        event Configuration.AreaChangedHandler AreaAdded;
        event Configuration.AreaChangedHandler AreaRemoved;
        event Configuration.ZoneChangedHandler ZoneAdded;
        event Configuration.ZoneChangedHandler ZoneRemoved;
        event Configuration.DelugeVeilChangedHandler DelugeVeilAdded;
        event Configuration.DelugeVeilChangedHandler DelugeVeilRemoved;

        event Configuration.ConnectionZoneToDelugeVeilChangedHandler DelugeVeilToZoneAttached;
        event Configuration.ConnectionZoneToDelugeVeilChangedHandler DelugeVeilToZoneDetached;

        event Configuration.ConnectionSensorToSensorChangedHanlder SensorToSensorAttached;
        event Configuration.ConnectionSensorToSensorChangedHanlder SensorToSensorDetached;

        /// <summary>
        /// Sensor-to-zone and zone-to-area links raise only an attach event, matching the absence
        /// of detach methods for them below.
        /// </summary>
        event Configuration.ZoneSensorChanged SensorToZoneAttached;

        event Configuration.ConnectionZoneToAreaChangedHandler ZoneToAreaAttached;

        event Configuration.ConnectionZoneToExternalSensorChangedHandler ZoneToExternalSensorAttached;
        event Configuration.ConnectionZoneToExternalSensorChangedHandler ZoneToExternalSensorDetached;

        event Configuration.ConnectionSensorToDelugeVeilChangedHandler SensorToDelugeVeilAttached;
        event Configuration.ConnectionSensorToDelugeVeilChangedHandler SensorToDelugeVeilDetached;

        /// <summary>
        /// Description events are split by item kind, with locations and devices using separate
        /// handler delegates.
        /// </summary>
        event Configuration.LocationDescriptionChangedHandler AreaDescriptionChanged;
        event Configuration.LocationDescriptionChangedHandler ZoneDescriptionChanged;
        event Configuration.LocationDescriptionChangedHandler DelugeVeilDescriptionChanged;
        event Configuration.DeviceDescriptionChangedHandler BKUDescriptionChanged;
        event Configuration.DeviceDescriptionChangedHandler KLDescriptionChanged;
        event Configuration.DeviceDescriptionChangedHandler SensorDescriptionChanged;
        /// <summary>
        /// The external output zone number change reuses the device description delegate; the other
        /// external input and output setters and SetDeviceAddress have no event in this interface.
        /// </summary>
        event Configuration.DeviceDescriptionChangedHandler SensorExternalOuputZoneNumberChanged;

        event Configuration.LocationValueChangedHandler AreaNumberStartsChanged;
        event Configuration.LocationValueChangedHandler ZoneReductionDelayChanged;
        event Configuration.LocationValueChangedHandler ZoneExtinguishmentDelayChanged;

        event Configuration.TextValueChanged NameChanged;
        event Configuration.TextValueChanged DescriptionChanged;

        /// <summary>
        /// Setting supplies the ranges and type catalogs, and Info the name, description, version
        /// and device address.
        /// </summary>
        IConfigurationSetting Setting { get; }
        IConfigurationInfo Info { get; }

        /// <summary>
        /// Master BKUs and other BKUs are exposed as separate sequences, each with its own count
        /// below.
        /// </summary>
        IEnumerable<IBKU> MasterBKUs { get; }
        IEnumerable<IBKU> BKUs { get; }
        IEnumerable<IArea> Areas { get; }
        IEnumerable<IZone> Zones { get; }
        IEnumerable<ISensor> Sensors { get; }
        IEnumerable<ISensor> SensorsWithoutExtinguishing { get; }
        IEnumerable<IKL> KLs { get; }
        IEnumerable<IDelugeVeil> DelugeVeils { get; }
        /// <summary>
        /// Devices yields IDevice, the base that both IKL and ISensor extend.
        /// </summary>
        IEnumerable<IDevice> Devices { get; }

        int NumberMasterBKUs { get; }
        int NumberBKUs { get; }
        int NumberAllBKUs { get; }
        int NumberZones { get; }
        int NumberAreas { get; }
        int NumberDelugeVeils { get; }

        /// <summary>
        /// Master and single BKUs are created from a main BKU number, while a slave takes its
        /// master's number plus its own, so it is named relative to that master.
        /// </summary>
        IBKU AddMasterBKU(int mainBKUNum, int type, string description = "");
        IBKU AddSingleBKU(int mainBKUNum, int type, string description = "");
        IBKU AddSlaveBKU(int masterNumber, int number, int typeId, string description = "");

        /// <summary>
        /// BKUs, KLs and sensors are looked up by DeviceAddress; Contains lets a caller check
        /// before Get or Remove.
        /// </summary>
        IBKU GetBKU(DeviceAddress address);
        bool ContainsBKU(DeviceAddress address);
        void RemoveBKU(DeviceAddress address);

        /// <summary>
        /// Copy members take the existing address first and the new address second.
        /// </summary>
        void CopyBKU(DeviceAddress oldAddress, DeviceAddress newAddress);
        void CopyKL(DeviceAddress oldAddress, DeviceAddress newAddress);
        void CopySensor(DeviceAddress oldAddress, DeviceAddress newAddress);

        IKL AddKL(int mainBKUNum, int bkuNum, int klNum, int type, string description = "");

        IKL GetKL(DeviceAddress address);
        bool ContainsKL(DeviceAddress address);
        void RemoveKL(DeviceAddress address);

        /// <summary>
        /// Only the device path, type, and external output type name and ID are required; zone
        /// defaults to 1 and the other external output and input fields default to zero or empty.
        /// </summary>
        ISensor AddSensor(int mainBKUNum, int bkuNum, int klNum, int sensorNum, int type, string requestExternalOuputType,
                                    byte requestExternalOuputTypeID, int externalOuputZoneNumber = 0, int externalOuputDelay = 0, 
                                    int zone = 1, string description = "", string requestExternalInputType = "",
                                    byte requestExternalInputTypeID = 0, int externalInputZoneNumber = 0, byte externalInputDelayReductionTime = 0);

        ISensor GetSensor(DeviceAddress address);

        /// <summary>
        /// Sensor, area, zone and deluge veil removal return bool, whereas RemoveBKU and RemoveKL
        /// return void.
        /// </summary>
        bool RemoveSensor(DeviceAddress address);
        bool ContainsSensor(DeviceAddress address);

        IArea AddArea(int areaNum, int maxNumberStarts, string description = "");

        IArea GetArea(int areaNum);

        bool RemoveArea(int areaNum);
        bool ContainsArea(int areaNum);

        /// <summary>
        /// A zone is created with its area number; AttachZoneToArea takes the same zone and area
        /// pair.
        /// </summary>
        IZone AddZone(int areaNum, int zoneNum, int extinguishmentDelay, int reductionDelay, string description = "");

        IZone GetZone(int zoneNum);

        bool RemoveZone(int zoneNum);
        bool ContainsZone(int zoneNum);

        IDelugeVeil AddDelugeVeil(int delugeVeilNum, string description = "");

        IDelugeVeil GetDelugeVeil(int delugeVeilNum);

        bool RemoveDelugeVeil(int delugeVeilNum);
        bool ContainsDelugeVeil(int delugeVeilNum);

        /// <summary>
        /// Argument order differs between link methods: deluge veil number first here, zone number
        /// first for deluge veil links, mSensorAddress before sSensorAddress for sensor links, and
        /// sensor address first for external zone links.
        /// </summary>
        void AttachSensorToDelugeVeil(int delugeVeilNum, DeviceAddress sensorAddress);
        void DetachSensorToDelugeVeil(int delugeVeilNum, DeviceAddress sensorAddress);

        void AttachDelugeVeilToZone(int zoneNum, int delugeVeilNum);
        void DetachDelugeVeilToZone(int zoneNum, int delugeVeilNum);

        void AttachSensorToSensor(DeviceAddress mSensorAddress, DeviceAddress sSensorAddress);
        void DetachSensorToSensor(DeviceAddress mSensorAddress, DeviceAddress sSensorAddress);

        void AttachSensorToZone(int zoneNumber, DeviceAddress sensorAddress);

        void AttachZoneToArea(int zoneNum, int areaNum);

        void AttachZoneToExternalSensor(DeviceAddress sensorAddress, int zoneNum);
        void DetachZoneToExternalSensor(DeviceAddress sensorAddress, int zoneNum);

        /// <summary>
        /// Setters return string for descriptions and int or byte-based values as int for numeric
        /// fields, and are keyed the same way as the matching getters.
        /// </summary>
        string SetAreaDescription(int areaNum, string description);
        string SetZoneDescription(int zoneNum, string description);
        string SetDelugeVeilDescription(int delugeVeilNumber, string description);
        string SetBKUDescription(DeviceAddress address, string description);
        string SetKLDescription(DeviceAddress address, string description);
        string SetSensorDescription(DeviceAddress address, string description);
        int SetSensorExternalOuputZoneNumber(DeviceAddress address, int zonenumber);
        int SetSensorExternalInputDelayReductionTime(DeviceAddress address, byte reductionTime);
        int SetSensorExternalInputZoneNumber(DeviceAddress address, int zonenumber);
        int SetSensorExternalOuputDelay(DeviceAddress address, int delay);

        int SetAreaNumberStarts(int areaNum, int numberStarts);
        int SetZoneExtinguishmentDelay(int zoneNum, int extinguishmentDelay);
        int SetZoneReductionDelay(int zoneNum, int reductionDelay);
        /// <summary>
        /// This overload takes no zone number, so it is not tied to a single zone.
        /// </summary>
        int SetZoneReductionDelay(int reductionDelay);

        void SetName(string name);
        void SetDescription(string description);
        /// <summary>
        /// The byte parameter matches the type of IConfigurationInfo.DeviceAddress.
        /// </summary>
        void SetDeviceAddress(byte deviceAddress);

        bool IsSensorWithoutExtinguishing(ISensor sensor);
    }
}
