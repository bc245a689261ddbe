/*
 * Reads the settings XML into a ConfigurationSetting, which the configuration manager uses to
 * create and load configurations. Deserialize checks the root element name, then passes each
 * recognised child to a helper, and unrecognised names are ignored. Each helper parses attributes
 * and feeds the results into the settings object through its setters and Add methods. Nothing is
 * checked beyond parsing. A missing attribute makes the indexer return null, so reading .Value
 * throws NullReferenceException. A malformed number or boolean throws from Parse. Either failure
 * aborts the whole read, and no partial settings object is returned.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;

namespace ConfiguratorBKU3200D.Utils.Configurator
{
    class ConfigurationSettingsXMLSerializer
    {
        /// <summary>
        /// Expected name of the root element; any other root name is rejected as a wrong settings
        /// file.
        /// </summary>
        const string CONFIGURATION_SETTINGS = "ConfigurationSettings";

        /// <summary>
        /// Root children. DescriptionLenght carries a Max attribute, and each of the three Ids
        /// elements carries From and To attributes.
        /// </summary>
        const string DESCRIPTION_LENGHT = "DescriptionLenght";
        const string AREA_IDS = "AreasIds";
        const string ZONE_IDS = "ZonesIds";
        const string DELUGE_VEIL_IDS = "DelugeVeilsIds";

        /// <summary>
        /// Root sections whose children are handled by separate helpers.
        /// </summary>
        const string LOCATION_SETTINGS = "LocationSettings";
        const string DEVICE_SETTINGS = "DeviceSettings";
        const string FIRMWARE_SETTINGS = "FirmwareSettings";

        const string MAX = "Max";
        const string FROM = "From";
        const string TO = "To";

        /// <summary>
        /// Child element names. The first three are read inside LocationSettings; the last three
        /// are read inside Types, where they pick the type-specific setting.
        /// </summary>
        const string AREA = "Area";
        const string ZONE = "Zone";
        const string DELUGE_VEIL = "DelugeVeil";
        const string BKU = "BKU";
        const string KL = "KL";
        const string SENSOR = "Sensor";

        /// <summary>
        /// Attribute names shared by several element kinds. TypeIds holds a comma-separated list of
        /// type ids, spaces allowed around each.
        /// </summary>
        const string NAME = "Name";
        const string PATH = "Path";
        const string ID = "Id";
        const string START_ADDRESS = "StartAddress";
        const string TYPE_IDS = "TypeIds";

        const string MIN_NUMBER_STARTS = "MinNumberStarts";
        const string MAX_NUMBER_STARTS = "MaxNumberStarts";
        const string DEFAULT_NUMBER_STARTS = "DefaultNumberStarts";

        const string MIN_EXTINGUISHMENT_DELAY = "MinExtinguishmentDelay";
        const string MAX_EXTINGUISHMENT_DELAY = "MaxExtinguishmentDelay";
        const string DEFAULT_EXTINGUISHMENT_DELAY = "DefaultExtinguishmentDelay";
        const string MIN_REDUCTION_DELAY = "MinReductionDelay";
        const string MAX_REDUCTION_DELAY = "MaxReductionDelay";
        const string DEFAULT_REDUCTION_DELAY = "DefaultReductionDelay";
        const string MAX_NUMBER_SLAVE_DELUGE_VEILS = "MaxNumberSlaveDelugeVeils";

        const string MAX_NUMBER_SLAVE_SENSORS = "MaxNumberSlaveSensors";

        const string MAX_NUMBER_SLAVE_ZONES = "MaxNumberSlaveZones";

        const string TYPE_IMAGES = "TypeImages";
        const string TYPES = "Types";

        const string RELATIONS = "Relations";

        const string MASTER_TYPE_ID = "MasterTypeId";
        const string SLAVE_TYPE_IDS = "SlaveTypeIds";

        const string KL_ID_FROM = "KLIdFrom";
        const string KL_ID_TO = "KLIdTo";
        const string BKU_ID_FROM = "BKUIdFrom";
        const string BKU_ID_TO = "BKUIdTo";
        const string SENSOR_ID_FROM = "SensorIdFrom";
        const string SENSOR_ID_TO = "SensorIdTo";
        const string IS_EXTERNAL_SENSOR = "IsExternal";
        const string IS_EXTERNAL_OUPUT_SENSOR = "IsExternalOutput";
        const string MAX_NUMBER_EXTERNAL_OUPUT = "MaxNumberExternalOuput";
        const string MAX_NUMBER_EXTERNAL_INPUT = "MaxNumberExternalInput";

        const string TYPE_EXTERNAL_OUPUT = "TypeExternalOuput";
        const string TYPE_EXTERNAL_OUPUT_ID = "TypeExternalOuputId";
        const string TYPE_EXTERNAL_OUPUT_NAME = "TypeExternalOuputName";

        const string TYPE_EXTERNAL_INPUT = "TypeExternalInput";
        const string TYPE_EXTERNAL_INPUT_ID = "TypeExternalInputId";
        const string TYPE_EXTERNAL_INPUT_NAME = "TypeExternalInputName";

        /// <summary>
        /// The pack siteoforigin authority resolves against the application's site of origin, which
        /// is the executable's folder for a locally run program. Device images are therefore loose
        /// files under this folder, not compiled resources. Each Path attribute is appended to this
        /// prefix.
        /// </summary>
        const string IMAGE_PATH = "pack://siteoforigin:,,,/Resources/Images/Devices/";
        public ConfigurationSetting Deserialize(string filePath)
        {
            XmlDocument xDoc = new XmlDocument();
            // Load throws if the file is missing or is not well-formed XML.
            xDoc.Load(filePath);
            XmlElement xRoot = xDoc.DocumentElement;

            if (xRoot.Name != CONFIGURATION_SETTINGS)
            {
                throw new IOException("Неправильный файл настроек");
            }

            var settings = new ConfigurationSetting();

            // Only direct children of the root are examined. A section that appears twice is
            // processed twice: single-valued entries such as the ranges keep the last one read,
            // while list entries from both copies are added.
            foreach (XmlNode xnode in xRoot.ChildNodes)
            {
                switch (xnode.Name)
                {
                    case DESCRIPTION_LENGHT:
                        settings.DescriptionLenght = Int32.Parse(xnode.Attributes[MAX].Value);
                        break;
                    case AREA_IDS:
                        // Range derives Count from From and To. For example, From 1 and To 8 give
                        // 7, which is then raised to 8; From 0 and To 8 give 8, which is left as
                        // is.
                        settings.RangeAreas = new Range(
                            Int32.Parse(xnode.Attributes[FROM].Value),
                            Int32.Parse(xnode.Attributes[TO].Value));
                        break;
                    case ZONE_IDS:
                        settings.RangeZones = new Range(
                            Int32.Parse(xnode.Attributes[FROM].Value),
                            Int32.Parse(xnode.Attributes[TO].Value));
                        break;
                    case DELUGE_VEIL_IDS:
                        settings.RangeDelugeVeils = new Range(
                            Int32.Parse(xnode.Attributes[FROM].Value),
                            Int32.Parse(xnode.Attributes[TO].Value));
                        break;
                    case LOCATION_SETTINGS:
                        DeserializeLocationSettings(xnode, settings);
                        break;
                    case DEVICE_SETTINGS:
                        DeserialiseDeviceSettings(xnode, settings);
                        break;
                    case FIRMWARE_SETTINGS:
                        DeserialiseFirmwareSettings(xnode, settings);
                        break;
                }
            }

            return settings;
        }

        protected void DeserialiseFirmwareSettings(XmlNode node, ConfigurationSetting settings)
        {
            foreach (XmlNode fnode in node.ChildNodes)
            {
                // Every child node is read as a firmware entry, so each one must carry Id,
                // StartAddress and TypeIds.
                var id = Int32.Parse(fnode.Attributes[ID].Value);
                var startAddress = Int32.Parse(fnode.Attributes[START_ADDRESS].Value);
                // Select is lazy, so the ids are parsed during the loop below. A bad id throws
                // after the earlier ids of the same entry have already been added. For example, Id
                // 2, StartAddress 100 and TypeIds "3, 5" register firmware 2 at address 100 for
                // type 3 and for type 5.
                var typeIds = fnode.Attributes[TYPE_IDS].Value.Split(',').Select(s => Int32.Parse(s.Trim()));

                foreach (var typeId in typeIds)
                {
                    // A separate FirmwareInfo object is created for each type id.
                    settings.AddFirmwareInfo(typeId, new FirmwareInfo(id, startAddress));
                }
            }
        }

        protected void DeserializeLocationSettings(XmlNode node, ConfigurationSetting settings)
        {
            foreach (XmlNode dnode in node.ChildNodes)
            {
                switch (dnode.Name)
                {
                    case AREA:
                        // Each recognised element replaces the whole setting object, so a repeated
                        // Area, Zone or DelugeVeil element overrides the previous one.
                        settings.AreaSettings = new AreaSetting(
                            Int32.Parse(dnode.Attributes[MIN_NUMBER_STARTS].Value),
                            Int32.Parse(dnode.Attributes[MAX_NUMBER_STARTS].Value),
                            Int32.Parse(dnode.Attributes[DEFAULT_NUMBER_STARTS].Value)
                            );
                        break;
                    case ZONE:
                        // Arguments are passed in this order: the two extinguishment limits, the
                        // two reduction limits, the slave deluge veil maximum, then the two
                        // defaults. Any change here must keep the same order as the ZoneSetting
                        // constructor parameters.
                        settings.ZoneSettings = new ZoneSetting(
                           Int32.Parse(dnode.Attributes[MIN_EXTINGUISHMENT_DELAY].Value),
                           Int32.Parse(dnode.Attributes[MAX_EXTINGUISHMENT_DELAY].Value),
                           Int32.Parse(dnode.Attributes[MIN_REDUCTION_DELAY].Value),
                           Int32.Parse(dnode.Attributes[MAX_REDUCTION_DELAY].Value),
                            Int32.Parse(dnode.Attributes[MAX_NUMBER_SLAVE_DELUGE_VEILS].Value),
                           Int32.Parse(dnode.Attributes[DEFAULT_EXTINGUISHMENT_DELAY].Value),
                           Int32.Parse(dnode.Attributes[DEFAULT_REDUCTION_DELAY].Value)
                           );
                        break;
                    case DELUGE_VEIL:
                        settings.DelugeVeilSettings = new DelugeVeilSetting(
                            Int32.Parse(dnode.Attributes[MAX_NUMBER_SLAVE_SENSORS].Value)
                            );
                        break;

                }
            }
        }

        protected void DeserialiseDeviceSettings(XmlNode node, ConfigurationSetting settings)
        {
            // Types must be read for the type info, but images, relations and external types are
            // keyed only by ids. The shown code does not require any order between these sections.
            foreach (XmlNode dnode in node.ChildNodes)
            {
                switch (dnode.Name)
                {
                    case TYPES:
                        DeserialiseTypes(dnode, settings);
                        break;
                    case TYPE_IMAGES:
                        DeserialiseDeviceTypeImages(dnode, settings);
                        break;
                    case RELATIONS:
                        DeserialiseRelation(dnode, settings);
                        break;
                    case TYPE_EXTERNAL_OUPUT:
                        // Each child of TypeExternalOuput becomes one output type, built from its
                        // Id and Name attributes.
                        foreach (XmlNode fnode in dnode.ChildNodes)
                        {
                            var externalOuputType = DeserialiseExternalOuputType(fnode);
                            settings.AddExternalOuputType(externalOuputType);
                        }
                        break;
                    case TYPE_EXTERNAL_INPUT:
                        // Each child of TypeExternalInput becomes one input type, built the same
                        // way.
                        foreach (XmlNode fnode in dnode.ChildNodes)
                        {
                            var externalInputType = DeserialiseExternalInputType(fnode);
                            settings.AddExternalInputType(externalInputType);
                        }
                        break;
                }
            }
        }

        protected void DeserialiseDeviceTypeImages(XmlNode node, ConfigurationSetting settings)
        {
            foreach (XmlNode fnode in node.ChildNodes)
            {
                // One image element can serve several device types through its comma-separated
                // TypeIds.
                var ids = fnode.Attributes[TYPE_IDS].Value.Split(',').Select(n => Int32.Parse(n.Trim()));
                var path = IMAGE_PATH + fnode.Attributes[PATH].Value;

                foreach (var id in ids)
                {
                    // Each type id gets its own BitmapImage built from the same URI. The Uri
                    // constructor throws UriFormatException if the joined path is not a valid URI.
                    settings.AddTypeImage(id, new BitmapImage(new Uri(path)));
                }
            }
        }

        protected void DeserialiseTypes(XmlNode node, ConfigurationSetting settings)
        {
            foreach (XmlNode fnode in node.ChildNodes)
            {
                // Every element under Types gets an Id and a Name. Only BKU, KL and Sensor
                // elements also get a type-specific Setting; elements with other names are added
                // without one being assigned here.
                var typeInfo = DeserialiseDeviceType(fnode);

                switch (fnode.Name)
                {
                    case BKU:
                        typeInfo.Setting = DeserialiseBKUSetting(fnode);
                        break;
                    case KL:
                        typeInfo.Setting = DeserialiseKLSetting(fnode);
                        break;
                    case SENSOR:
                        typeInfo.Setting = DeserialiseSensorSetting(fnode);
                        break;
                }

                settings.AddDeviceTypeInfo(typeInfo);
            }
        }

        protected BKUTypeSetting DeserialiseBKUSetting(XmlNode node)
        {
            // Both the KL and BKU id ranges come from their From/To attribute pairs and get the
            // same Count rule as the root ranges.
            var klid = new Range(Int32.Parse(node.Attributes[KL_ID_FROM].Value), Int32.Parse(node.Attributes[KL_ID_TO].Value));
            var bkuid = new Range(Int32.Parse(node.Attributes[BKU_ID_FROM].Value), Int32.Parse(node.Attributes[BKU_ID_TO].Value));

            // Byte.Parse is used, so a value above 255 throws OverflowException and a negative one
            // throws as well.
            var maxNumberExternalOuput = Byte.Parse(node.Attributes[MAX_NUMBER_EXTERNAL_OUPUT].Value);
            var maxNumberExternalInput = Byte.Parse(node.Attributes[MAX_NUMBER_EXTERNAL_INPUT].Value);

            return new BKUTypeSetting(klid, bkuid, maxNumberExternalOuput, maxNumberExternalInput);
        }

        protected KLTypeSetting DeserialiseKLSetting(XmlNode node)
        {
            var sensorId = new Range(Int32.Parse(node.Attributes[SENSOR_ID_FROM].Value), Int32.Parse(node.Attributes[SENSOR_ID_TO].Value));

            return new KLTypeSetting(sensorId);
        }

        protected SensorTypeSetting DeserialiseSensorSetting(XmlNode node)
        {
            // Boolean.Parse accepts only true or false, in any letter case and with surrounding
            // spaces; a value such as 1 throws FormatException.
            bool isExternal = Boolean.Parse(node.Attributes[IS_EXTERNAL_SENSOR].Value);
            bool isExternalOutput = Boolean.Parse(node.Attributes[IS_EXTERNAL_OUPUT_SENSOR].Value);
            int maxNumberSlaveSensors = Int32.Parse(node.Attributes[MAX_NUMBER_SLAVE_SENSORS].Value);
            int maxNumberSlaveZones = Int32.Parse(node.Attributes[MAX_NUMBER_SLAVE_ZONES].Value);

            return new SensorTypeSetting(isExternal, isExternalOutput, maxNumberSlaveSensors, maxNumberSlaveZones);
        }

        protected ExternalOuputTypeInfo DeserialiseExternalOuputType(XmlNode Node)
        {
            var externalOuputType = new ExternalOuputTypeInfo();

            // The attribute names carry the Ouput spelling used in the constants, so the XML must
            // use it too.
            externalOuputType.Id = Int32.Parse(Node.Attributes[TYPE_EXTERNAL_OUPUT_ID].Value);
            externalOuputType.Name = Node.Attributes[TYPE_EXTERNAL_OUPUT_NAME].Value;
            return externalOuputType;
        }

        protected ExternalInputTypeInfo DeserialiseExternalInputType(XmlNode Node)
        {
            var externalInputType = new ExternalInputTypeInfo();

            externalInputType.Id = Int32.Parse(Node.Attributes[TYPE_EXTERNAL_INPUT_ID].Value);
            externalInputType.Name = Node.Attributes[TYPE_EXTERNAL_INPUT_NAME].Value;
            return externalInputType;
        }

        protected DeviceTypeInfo DeserialiseDeviceType(XmlNode node)
        {
            // Id and Name are required on every element under Types, whatever its kind.
            return new DeviceTypeInfo()
            {
                Id = Int32.Parse(node.Attributes[ID].Value),
                Name = node.Attributes[NAME].Value
            };
        }

        protected void DeserialiseRelation(XmlNode node, ConfigurationSetting settings)
        {
            foreach (XmlNode fnode in node.ChildNodes)
            {
                var master = Int32.Parse(fnode.Attributes[MASTER_TYPE_ID].Value);
                // Each master gets one relation per listed slave. For example, MasterTypeId 1 with
                // SlaveTypeIds "2, 3" adds the relations (1, 2) and (1, 3).
                var slaves = fnode.Attributes[SLAVE_TYPE_IDS].Value.Split(',').Select(n => Int32.Parse(n.Trim()));

                foreach (var slave in slaves)
                {
                    settings.AddRelation(master, slave);
                }
            }
        }
    }
}
