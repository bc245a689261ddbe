/*
 * Collects the device types, their images, firmware info, relations and external input and output
 * types as the file is read, and answers queries over them. Each Add method stores its item, then
 * Update copies what is stored for that id onto every type with the id, so the order of adding
 * does not matter. Per-kind settings are found by filtering the types' Setting by class, and the
 * first of each kind serves as the default.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Settings read from the device description file. Images, firmware info and relations may be
    /// added before or after their type; types keep the order of the file.
    /// </summary>
    internal class ConfigurationSetting : IConfigurationSetting
    {
        /// <summary>
        /// Types in file order; an id may occur more than once, and every such entry is updated.
        /// </summary>
        protected List<DeviceTypeInfo> deviceTypes = new List<DeviceTypeInfo>();
        protected Dictionary<int, ImageSource> typeImages = new Dictionary<int, ImageSource>();
        protected Dictionary<int, IFirmwareInfo> firmwareInfos = new Dictionary<int, IFirmwareInfo>();
        /// <summary>
        /// Master type id to the slave type ids added for it, in order of adding; a repeated pair
        /// is stored twice.
        /// </summary>
        protected Dictionary<int, List<int>> relations = new Dictionary<int, List<int>>();
        protected List<IExternalOuputTypeInfo> externalOuputTypes = new List<IExternalOuputTypeInfo>();
        protected List<IExternalInputTypeInfo> externalInputTypes = new List<IExternalInputTypeInfo>();

        /// <summary>
        /// The file does not set this limit of initiator sensors per BKU.
        /// </summary>
        public uint MaxNumberMSensorsBKU { get; set; } = 255;
        public int DescriptionLenght { get; set; } = 32;

        public Range RangeAreas { get; set; }
        public Range RangeZones { get; set; }
        public Range RangeDelugeVeils { get; set; }

        public AreaSetting AreaSettings { get; set; }
        public ZoneSetting ZoneSettings { get; set; }
        public DelugeVeilSetting DelugeVeilSettings { get; set; }

        /// <summary>
        /// The first type of each kind stands in for a type without a setting of that kind.
        /// </summary>
        public BKUTypeSetting DefaultBKUTypeSetting => BKUSettings.FirstOrDefault();
        /// <summary>
        /// FirstOrDefault gives null when no type has a setting of this kind.
        /// </summary>
        public KLTypeSetting DefaultKLTypeSetting => KLSettings.FirstOrDefault();
        public SensorTypeSetting DefaultSensorTypeSetting => SensorSettings.FirstOrDefault();

        public IEnumerable<IDeviceTypeInfo> DeviceTypes => deviceTypes;
        public IEnumerable<IExternalOuputTypeInfo> ExternalOuputType => externalOuputTypes;
        public IEnumerable<IExternalInputTypeInfo> ExternalInputType => externalInputTypes;
        /// <summary>
        /// OfType skips types whose Setting is null or of another kind, and keeps file order.
        /// </summary>
        public IEnumerable<BKUTypeSetting> BKUSettings => deviceTypes.Select(i => i.Setting).OfType<BKUTypeSetting>();
        public IEnumerable<KLTypeSetting> KLSettings => deviceTypes.Select(i => i.Setting).OfType<KLTypeSetting>();
        public IEnumerable<SensorTypeSetting> SensorSettings => deviceTypes.Select(i => i.Setting).OfType<SensorTypeSetting>();

        public IDeviceTypeInfo GetDeviceTypeInfo(int type)
        {
            // With duplicate ids the first in file order is returned; an unknown id throws an
            // IOException naming the id.
            return deviceTypes.FirstOrDefault(i => i.Id == type) ?? throw new IOException($"Неизвестный тип устройства {type}");
        }

        public void AddDeviceTypeInfo(DeviceTypeInfo typeInfo)
        {
            deviceTypes.Add(typeInfo);
            // Picks up an image, firmware info or relations added for this id earlier.
            Update(typeInfo.Id);
        }

        public void AddTypeImage(int typeId, ImageSource image)
        {
            // The indexer replaces an earlier image for the id instead of throwing.
            typeImages[typeId] = image;
            Update(typeId);
        }

        public void AddFirmwareInfo(int typeId, FirmwareInfo firmwareInfo)
        {
            firmwareInfos[typeId] = firmwareInfo;
            Update(typeId);
        }

        public void AddRelation(int master, int slave)
        {
            if (!relations.ContainsKey(master))
            {
                relations.Add(master, new List<int>());
            }
            relations[master].Add(slave);
            // Update hands the type the stored list itself, so later relations of this master also
            // show through that same list.
            Update(master);
        }

        public void AddExternalOuputType(ExternalOuputTypeInfo typeInfo)
        {
            // External types are not tied to device type ids and take no Update.
            externalOuputTypes.Add(typeInfo);
        }

        public void AddExternalInputType(ExternalInputTypeInfo typeInfo)
        {
            externalInputTypes.Add(typeInfo);
        }

        /// <summary>
        /// Hands what is known of the type id to every type with that id.
        /// </summary>
        protected void Update(int typeId)
        {
            foreach (var typeInfo in deviceTypes.Where(i => i.Id == typeId))
            {
                // Every field is reset from the dictionaries, so an id without an entry gets null
                // or a new empty list.
                typeInfo.Image = typeImages.TryGetValue(typeId, out var image) ? image : null;
                typeInfo.FirmwareInfo = firmwareInfos.TryGetValue(typeId, out var firmwareInfo) ? firmwareInfo : null;
                typeInfo.Relations = relations.TryGetValue(typeId, out var slaves) ? slaves : new List<int>();
            }
        }
    }
}
