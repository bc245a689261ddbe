/*
 * Converts a configuration model into an XML document, and loads such a file back into a
 * configuration after checking a checksum over the root element's markup. Serialize writes one
 * section for each kind of item (areas, zones, deluge veils, BKUs, KLs, sensors), then four
 * binding sections; each is built by a static helper that turns one item or collection into an
 * element. Deserialize verifies the checksum and copies the root attributes. It then walks the
 * root's child sections in document order and hands each to the matching helper, which calls Add,
 * Set or Attach methods on the supplied configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Holds no state: every member is static and works only on the XmlDocument and IConfiguration
    /// it is given. The protected helpers can be reached only from derived classes; other code goes
    /// through Serialize and Deserialize.
    /// </summary>
    class ConfiguratorToXmlNewSerializer
    {
        #region Xml definition names

        /// <summary>
        /// Element and attribute names of the file format, shared by writer and reader, so changing
        /// a value changes which stored files can be read. Some names serve twice: zone, area,
        /// zones and deluge_veils are element names in one place and attribute names in another.
        /// </summary>
        private const string CONFIGURATION = "configuration";
        private const string NAME = "name";
        private const string DEVICE_ADDRESS = "device_address";
        private const string CHECK_SUM = "check_sum";
        private const string SENSOR_BINDINGS = "sensor_bindings";
        private const string BINDING = "binding";

        private const string EXTINGUISHMENT_DELAY = "extinguishment_delay";
        private const string REDUCTION_DELAY = "reduction_delay";
        private const string SOURCE_ADDRESS = "source_address";
        private const string SENSOR_ADDRESS = "sensor_address";
        private const string DESTINATION_ADDRESSES = "destination_addresses";
        private const string EXTERNAL_SENSOR_BIDNINGS = "external_sensor_bindings";
        private const string ZONE_BINDINGS = "zone_bindings";
        private const string DELUGE_VEIL_BINDINGS = "deluge_veil_bindings";
        private const string SENSOR_ADDRESSES = "sensor_addresses";

        private const string TYPE = "type";
        private const string MODE = "mode";
        private const string DESCRIPTION = "description";
        /// <summary>
        /// These sensor attribute names are mixed-case, unlike the rest, and XML names are
        /// case-sensitive, so the reader finds them only under exactly these spellings.
        /// </summary>
        private const string EXTERNAL_OUPUT_TYPE = "ExternalOuputType";
        private const string EXTERNAL_OUPUT_TYPE_ID = "ExternalOuputTypeID";
        private const string EXTERNAL_OUPUT_ZONE_NUMBER = "ExternalOuputZoneNumber";
        private const string EXTERNAL_OUPUT_DELAY = "ExternalOuputDelay";
        private const string EXTERNAL_INPUT_TYPE = "ExternalInputType";
        private const string EXTERNAL_INPUT_TYPE_ID = "ExternalInputTypeID";
        private const string EXTERNAL_INPUT_ZONE_NUMBER = "ExternalInputZoneNumber";
        private const string EXTERNAL_INPUT_DELAY_RUDUCTION_TIME = "ExternalInputDelayReductionTime";
        private const string ADDRESS = "address";
        private const string NUMBER = "number";
        private const string NUMBER_STARTS = "number_starts";

        private const string AREA = "area";
        private const string AREAS = "areas";
        private const string ZONE = "zone";
        private const string ZONES = "zones";
        private const string DELUGE_VEIL = "deluge_veil";
        private const string DELUGE_VEILS = "deluge_veils";

        private const string BKU = "bku";
        private const string BKUS = "bkus";
        private const string KL = "kl";
        private const string KLS = "kls";
        private const string SENSOR = "sensor";
        private const string SENSORS = "sensors";

        #endregion

        #region Xml serialisers

        /// <summary>
        /// The description attribute is written only when non-empty, and DeserializeArea reads a
        /// missing one as an empty description.
        /// </summary>
        protected static XmlElement SerialiseArea(IArea area, XmlDocument doc)
        {
            XmlElement ae = doc.CreateElement(AREA);
            ae.SetAttribute(NUMBER, area.Number.ToString());
            ae.SetAttribute(NUMBER_STARTS, area.NumberStarts.ToString());
            if (area.Description?.Length > 0)
                ae.SetAttribute(DESCRIPTION, area.Description);

            return ae;
        }

        /// <summary>
        /// Area 1 is not added; only its start count is updated, so the configuration being filled
        /// is treated as already holding area 1, and every other number goes through AddArea. A
        /// missing number or number_starts attribute reaches int.Parse as null and throws. The
        /// description is set last, once the area exists under that number.
        /// </summary>
        protected static void DeserializeArea(XmlNode element, IConfiguration configuration)
        {
            int number = int.Parse(element.Attributes[NUMBER]?.Value);
            int numberStarts = int.Parse(element.Attributes[NUMBER_STARTS]?.Value);
            string description = element.Attributes[DESCRIPTION]?.Value ?? String.Empty;

            if (number == 1)
                configuration.SetAreaNumberStarts(1, numberStarts);
            else
                configuration.AddArea(number, numberStarts);

            if (description.Length > 0)
                configuration.SetAreaDescription(number, description);
        }

        /// <summary>
        /// An empty sequence still yields an empty areas element, and the reader accepts it.
        /// </summary>
        protected static XmlElement SerialiseAreas(IEnumerable<IArea> areas, XmlDocument doc)
        {
            XmlElement areasElement = doc.CreateElement(AREAS);
            foreach (var area in areas)
            {
                XmlElement areaeElement = SerialiseArea(area, doc);
                areasElement.AppendChild(areaeElement);
            }
            return areasElement;
        }

        /// <summary>
        /// The owning area is stored under the attribute name area so that DeserializeZone can add
        /// the zone under that area again.
        /// </summary>
        protected static XmlElement SerializeZone(IZone zone, XmlDocument doc)
        {
            XmlElement zoneElement = doc.CreateElement(ZONE);
            zoneElement.SetAttribute(NUMBER, zone.Number.ToString());
            zoneElement.SetAttribute(EXTINGUISHMENT_DELAY, zone.ExtinguishmentDelay.ToString());
            zoneElement.SetAttribute(REDUCTION_DELAY, zone.ReductionDelay.ToString());
            zoneElement.SetAttribute(AREA, zone.Area.ToString());
            if (zone.Description?.Length > 0)
                zoneElement.SetAttribute(DESCRIPTION, zone.Description);

            return zoneElement;
        }

        /// <summary>
        /// Follows the same pattern as DeserializeArea: zone 1 is treated as already existing, and
        /// only its two delays are overwritten. Its area attribute is still required and parsed but
        /// goes unused. Every other zone is created under the parsed area. All four numeric
        /// attributes are required, because int.Parse throws on a null value or non-numeric text.
        /// </summary>
        protected static void DeserializeZone(XmlNode element, IConfiguration configuration)
        {
            int number = int.Parse(element.Attributes[NUMBER]?.Value);
            int area = int.Parse(element.Attributes[AREA]?.Value);
            int reductionDelay = int.Parse(element.Attributes[REDUCTION_DELAY]?.Value);
            int extinguishmentDelay = int.Parse(element.Attributes[EXTINGUISHMENT_DELAY]?.Value);
            string description = element.Attributes[DESCRIPTION]?.Value ?? String.Empty;

            if (number == 1)
            {
                configuration.SetZoneExtinguishmentDelay(1, extinguishmentDelay);
                configuration.SetZoneReductionDelay(1, reductionDelay);
            }
            else
            
                configuration.AddZone(area, number, extinguishmentDelay, reductionDelay);
            if (description.Length > 0)
                configuration.SetZoneDescription(number, description);
        }

        protected static XmlElement SerialiseZones(IEnumerable<IZone> zones, XmlDocument doc)
        {
            XmlElement zonesElement = doc.CreateElement(ZONES);
            foreach (var zone in zones)
            {
                XmlElement zoneElement = SerializeZone(zone, doc);
                zonesElement.AppendChild(zoneElement);
            }
            return zonesElement;
        }

        protected static XmlElement SerializeDelugeVeil(IDelugeVeil delugeVeil, XmlDocument doc)
        {
            XmlElement dvElement = doc.CreateElement(DELUGE_VEIL);
            dvElement.SetAttribute(NUMBER, delugeVeil.Number.ToString());
            if (delugeVeil.Description?.Length > 0)
                dvElement.SetAttribute(DESCRIPTION, delugeVeil.Description);

            return dvElement;
        }

        /// <summary>
        /// No number is treated specially here; each veil goes through AddDelugeVeil, with the
        /// description passed straight in (empty when absent). The number attribute is read without
        /// a null check, so a missing one throws before parsing.
        /// </summary>
        protected static void DeserializeDelugeVeil(XmlNode element, IConfiguration configuration)
        {
            int number = int.Parse(element.Attributes[NUMBER].Value);
            string description = element.Attributes[DESCRIPTION]?.Value ?? String.Empty;
            configuration.AddDelugeVeil(number, description);
        }

        protected static XmlElement SerialiseDelugeVeils(IEnumerable<IDelugeVeil> delugeVeils, XmlDocument doc)
        {
            XmlElement delugeVeilsElement = doc.CreateElement(DELUGE_VEILS);
            foreach (var delugeVeil in delugeVeils)
            {
                XmlElement delugeVeilElement = SerializeDelugeVeil(delugeVeil, doc);
                delugeVeilsElement.AppendChild(delugeVeilElement);
            }
            return delugeVeilsElement;
        }

        /// <summary>
        /// Shared layout for BKU and KL elements: typeName picks the element name, the address is
        /// stored as its string form and the type as its numeric Id, which the readers parse back
        /// as int.
        /// </summary>
        protected static XmlElement SerializeDevice(IDevice device, XmlDocument doc, string typeName)
        {
            XmlElement devElement = doc.CreateElement(typeName);
            devElement.SetAttribute(ADDRESS, device.Address.ToString());
            devElement.SetAttribute(TYPE, device.Type.Id.ToString());
            if (device.Description?.Length > 0)
                devElement.SetAttribute(DESCRIPTION, device.Description);

            return devElement;
        }

        /// <summary>
        /// Sensor version of SerializeDevice that also writes the external output and input
        /// settings. Each of these is written only when its string is non-empty or its number is
        /// above zero. DeserializeSensor starts every one of them at 0 or empty, so an
        /// ExternalOuputDelay of 0, for example, is left out here and read back as 0.
        /// </summary>
        protected static XmlElement SerializeSensorPropertes(ISensor device, XmlDocument doc, string typeName)
        {

            XmlElement devElement = doc.CreateElement(typeName);
            devElement.SetAttribute(ADDRESS, device.Address.ToString());
            devElement.SetAttribute(TYPE, device.Type.Id.ToString());
            if (device.Description?.Length > 0)
                devElement.SetAttribute(DESCRIPTION, device.Description);
            if (device?.ExternalOuputTypeString.Length > 0)
                devElement.SetAttribute(EXTERNAL_OUPUT_TYPE, device.ExternalOuputTypeString);
            if (device?.ExternalOuputTypeId > 0)
                devElement.SetAttribute(EXTERNAL_OUPUT_TYPE_ID, device.ExternalOuputTypeId.ToString());
            if (device?.ExternalOuputZoneNumber > 0)
                devElement.SetAttribute(EXTERNAL_OUPUT_ZONE_NUMBER, device.ExternalOuputZoneNumber.ToString());
            if (device?.ExternalOuputDelay > 0)
                devElement.SetAttribute(EXTERNAL_OUPUT_DELAY, device.ExternalOuputDelay.ToString());
            if (device?.ExternalInputTypeString.Length > 0)
                devElement.SetAttribute(EXTERNAL_INPUT_TYPE, device.ExternalInputTypeString);
            if (device?.ExternalInputTypeId > 0)
                devElement.SetAttribute(EXTERNAL_INPUT_TYPE_ID, device.ExternalInputTypeId.ToString());
            if (device?.ExternalInputZoneNumber > 0)
                devElement.SetAttribute(EXTERNAL_INPUT_ZONE_NUMBER, device.ExternalInputZoneNumber.ToString());
            if (device?.ExternalInputDelayReductionTime > 0)
                devElement.SetAttribute(EXTERNAL_INPUT_DELAY_RUDUCTION_TIME, device.ExternalInputDelayReductionTime.ToString());

            return devElement;

        }

        /// <summary>
        /// The mode is written as the enum member's name, and DeserializeBKU parses that name back
        /// with Enum.Parse, so renaming a BKUMode member stops stored files from loading.
        /// </summary>
        protected static XmlElement SerializeBKU(IBKU bku, XmlDocument doc)
        {
            XmlElement devElement = SerializeDevice(bku, doc, BKU);
            devElement.SetAttribute(MODE, bku.Mode.ToString());
            return devElement;
        }

        /// <summary>
        /// The Add method is chosen by mode. Master and single BKUs are registered by the main BKU
        /// part of the address; a slave is registered by both the main BKU part and its own BKU
        /// part. Text that Enum.Parse cannot map to BKUMode throws. A parsed value other than the
        /// three handled members adds nothing. Address, type and mode are required.
        /// </summary>
        protected static void DeserializeBKU(XmlNode element, IConfiguration configuration)
        {
            DeviceAddress address = DeviceAddress.FromString(element.Attributes[ADDRESS].Value);
            string description = element.Attributes[DESCRIPTION]?.Value ?? String.Empty;
            int type = int.Parse(element.Attributes[TYPE].Value);
            BKUMode mode = (BKUMode)Enum.Parse(typeof(BKUMode), element.Attributes[MODE].Value);

            switch (mode)
            {
                case BKUMode.MASTER:
                    configuration.AddMasterBKU(address.MainBKU, type, description);
                    break;
                case BKUMode.SINGLE:
                    configuration.AddSingleBKU(address.MainBKU, type, description);
                    break;
                case BKUMode.SLAVE:
                    configuration.AddSlaveBKU(address.MainBKU, address.BKU, type, description);
                    break;
                default:
                    break;
            }
        }

        protected static XmlElement SerializeKL(IKL kl, XmlDocument doc)
        {
            return SerializeDevice(kl, doc, KL);
        }

        /// <summary>
        /// Passes the main BKU, BKU and KL parts of the address. In files from Serialize the bkus
        /// section comes before kls, so the BKUs are added first.
        /// </summary>
        protected static void DeserializeKL(XmlNode element, IConfiguration configuration)
        {
            DeviceAddress address = DeviceAddress.FromString(element.Attributes[ADDRESS].Value);
            string description = element.Attributes[DESCRIPTION]?.Value ?? String.Empty;
            int type = int.Parse(element.Attributes[TYPE].Value);

            configuration.AddKL(address.MainBKU, address.BKU, address.KL, type, description);
        }

        /// <summary>
        /// The sensor's own zone is appended after the shared sensor attributes and is a required
        /// attribute on load.
        /// </summary>
        protected static XmlElement SerializeSensor(ISensor sensor, XmlDocument doc)
        {
            XmlElement devElement = SerializeSensorPropertes(sensor, doc, SENSOR);
            devElement.SetAttribute(ZONE, sensor.Zone.ToString());
            return devElement;
        }

        /// <summary>
        /// Every external setting is optional: it starts at 0 or empty and is parsed only when its
        /// attribute is present. Type ids and the delay reduction time are parsed as byte, so a
        /// stored value above 255 throws OverflowException; zone numbers and the output delay are
        /// parsed as int. Address, type and zone are required.
        /// </summary>
        protected static void DeserializeSensor(XmlNode element, IConfiguration configuration)
        {
            int externalOuputZoneNumber = 0;
            int externalOuputDelay = 0;
            int externalInputZoneNumber = 0;
            byte externalInputDelayReductionTime = 0;
            byte externalOuputTypeId = 0;
            byte externalInputTypeId = 0;

            DeviceAddress address = DeviceAddress.FromString(element.Attributes[ADDRESS].Value);
            string description = element.Attributes[DESCRIPTION]?.Value ?? String.Empty;
            int type = int.Parse(element.Attributes[TYPE].Value);
            int zone = int.Parse(element.Attributes[ZONE].Value);
            string externalOuputTypeString = element.Attributes[EXTERNAL_OUPUT_TYPE]?.Value ?? String.Empty;
            string externalOuputTypeIdStr = element.Attributes[EXTERNAL_OUPUT_TYPE_ID]?.Value ?? String.Empty;
            string externalOuputZoneNumberString= element.Attributes[EXTERNAL_OUPUT_ZONE_NUMBER]?.Value ?? String.Empty;
            string externalOuputDelayString = element.Attributes[EXTERNAL_OUPUT_DELAY]?.Value ?? String.Empty;
            // The zone number and delay are read as a pair here. Each is also read on its own
            // just below, so either one loads without the other.
            if (externalOuputZoneNumberString != String.Empty && externalOuputDelayString != String.Empty)
            {
                externalOuputZoneNumber = int.Parse(element.Attributes[EXTERNAL_OUPUT_ZONE_NUMBER].Value);
                externalOuputDelay = int.Parse(element.Attributes[EXTERNAL_OUPUT_DELAY].Value);
            }
            if (externalOuputTypeIdStr != String.Empty)
                externalOuputTypeId = byte.Parse(element.Attributes[EXTERNAL_OUPUT_TYPE_ID].Value);
            if (externalOuputDelayString != String.Empty)
                externalOuputDelay = int.Parse(element.Attributes[EXTERNAL_OUPUT_DELAY].Value);
            if (externalOuputZoneNumberString != String.Empty)
                externalOuputZoneNumber = int.Parse(element.Attributes[EXTERNAL_OUPUT_ZONE_NUMBER].Value);
            string externalInputTypeString = element.Attributes[EXTERNAL_INPUT_TYPE]?.Value ?? String.Empty;
            string externalInputTypeIdStr = element.Attributes[EXTERNAL_INPUT_TYPE_ID]?.Value ?? String.Empty;
            string externalInputZoneNumberString = element.Attributes[EXTERNAL_INPUT_ZONE_NUMBER]?.Value ?? String.Empty;
            string externalInputDelayReductionTimeString = element.Attributes[EXTERNAL_INPUT_DELAY_RUDUCTION_TIME]?.Value ?? String.Empty;
            if (externalInputTypeIdStr != String.Empty)
                externalInputTypeId = byte.Parse(element.Attributes[EXTERNAL_INPUT_TYPE_ID].Value);
            if (externalInputZoneNumberString != String.Empty && externalInputDelayReductionTimeString != String.Empty)
            {
                externalInputZoneNumber = int.Parse(element.Attributes[EXTERNAL_INPUT_ZONE_NUMBER].Value);
                externalInputDelayReductionTime = byte.Parse(element.Attributes[EXTERNAL_INPUT_DELAY_RUDUCTION_TIME].Value);
            }
            if (externalInputDelayReductionTimeString != String.Empty)
                externalInputDelayReductionTime = byte.Parse(element.Attributes[EXTERNAL_INPUT_DELAY_RUDUCTION_TIME].Value);
            if (externalInputZoneNumberString != String.Empty)
                externalInputZoneNumber = int.Parse(element.Attributes[EXTERNAL_INPUT_ZONE_NUMBER].Value);

            // The arguments are positional, with output settings before zone and description and
            // input settings after. Several neighbours share the int or byte type, so swapping two
            // would still compile.
            configuration.AddSensor(address.MainBKU, address.BKU, address.KL, address.Sensor, type, externalOuputTypeString, externalOuputTypeId, externalOuputZoneNumber, externalOuputDelay, zone, description, externalInputTypeString, externalInputTypeId, externalInputZoneNumber, externalInputDelayReductionTime);
        }

        /// <summary>
        /// Serialize passes master BKUs ahead of the rest, so Deserialize adds the masters first.
        /// </summary>
        protected static XmlElement SerializeBKUs(IEnumerable<IBKU> bkus, XmlDocument doc)
        {
            XmlElement bkusElement = doc.CreateElement(BKUS);
            foreach (var bku in bkus)
            {
                XmlElement bkuElement = SerializeBKU(bku, doc);
                bkusElement.AppendChild(bkuElement);
            }
            return bkusElement;
        }

        protected static XmlElement SerializeKLs(IEnumerable<IKL> kls, XmlDocument doc)
        {
            XmlElement klsElement = doc.CreateElement(KLS);
            foreach (var kl in kls)
            {
                XmlElement klElement = SerializeKL(kl, doc);
                klsElement.AppendChild(klElement);
            }
            return klsElement;
        }

        protected static XmlElement SerializeSensors(IEnumerable<ISensor> sensors, XmlDocument doc)
        {
            XmlElement sensorsElement = doc.CreateElement(SENSORS);
            foreach (var sensor in sensors)
            {
                XmlElement sensorElement = SerializeSensor(sensor, doc);
                sensorsElement.AppendChild(sensorElement);
            }
            return sensorsElement;
        }

        /// <summary>
        /// Writes one binding for each sensor that has slave sensors: the source address, then the
        /// slave addresses joined by commas, so two slaves A and B give
        /// destination_addresses="A,B". Sensors without slaves are filtered out, so no binding
        /// carries an empty list for the reader to parse.
        /// </summary>
        protected static XmlElement SerializeSensorBindings(IEnumerable<ISensor> masterSensors, XmlDocument doc)
        {
            XmlElement sensorBindingsElement = doc.CreateElement(SENSOR_BINDINGS);
            foreach (var sensor in masterSensors.Where(i => i.CountSlaveSensors > 0))
            {
                XmlElement sensorBindingElement = doc.CreateElement(BINDING);
                sensorBindingElement.SetAttribute(SOURCE_ADDRESS, sensor.Address.ToString());
                sensorBindingElement.SetAttribute(DESTINATION_ADDRESSES, string.Join(",", sensor.SlaveSensors.Select(i => i.Address.ToString()).ToArray()));
                sensorBindingsElement.AppendChild(sensorBindingElement);
            }

            return sensorBindingsElement;
        }

        /// <summary>
        /// Each child of the section is treated as a binding. Its destination list is split on
        /// commas, each piece is trimmed and parsed, and the source is attached to each in turn.
        /// ToArray parses every address before the first attach, so a malformed entry throws before
        /// any part of that binding is applied; earlier bindings stay applied.
        /// </summary>
        protected static void DeserializeSensorBindings(XmlNode element, IConfiguration configuration)
        {
            foreach (XmlNode bindingElement in element.ChildNodes)
            {
                DeviceAddress sourceAddress = DeviceAddress.FromString(bindingElement.Attributes[SOURCE_ADDRESS].Value);
                foreach (DeviceAddress address in bindingElement.Attributes[DESTINATION_ADDRESSES].Value.Split(',').Select(i => i.Trim()).Select(i => DeviceAddress.FromString(i)).ToArray())
                {
                    configuration.AttachSensorToSensor(sourceAddress, address);
                }
            }
        }

        /// <summary>
        /// Links sensors to zones by zone number; only sensors with at least one slave zone are
        /// written, with the numbers comma-joined, e.g. zones 2 and 5 give zones="2,5".
        /// </summary>
        protected static XmlElement SerializeExternalSensorBindings(IEnumerable<ISensor> externalSensors, XmlDocument doc)
        {
            XmlElement sensorBindingsElement = doc.CreateElement(EXTERNAL_SENSOR_BIDNINGS);
            foreach (var sensor in externalSensors.Where(i => i.CountSlaveZones > 0))
            {
                XmlElement sensorBindingElement = doc.CreateElement(BINDING);
                sensorBindingElement.SetAttribute(ADDRESS, sensor.Address.ToString());
                sensorBindingElement.SetAttribute(ZONES, string.Join(",", sensor.SlaveZones.Select(i => i.Number.ToString()).ToArray()));
                sensorBindingsElement.AppendChild(sensorBindingElement);
            }

            return sensorBindingsElement;
        }

        /// <summary>
        /// For "2,5" this calls AttachZoneToExternalSensor twice, first with 2 and then with 5. The
        /// zones section comes earlier in files from Serialize, so the numbers name zones that
        /// already exist.
        /// </summary>
        protected static void DeserializeExternalSensorBindings(XmlNode element, IConfiguration configuration)
        {
            foreach (XmlNode bindingElement in element.ChildNodes)
            {
                DeviceAddress address = DeviceAddress.FromString(bindingElement.Attributes[ADDRESS].Value);
                foreach (int zoneNumber in bindingElement.Attributes[ZONES].Value.Split(',').Select(i => i.Trim()).Select(i => int.Parse(i)).ToArray())
                {
                    configuration.AttachZoneToExternalSensor(address, zoneNumber);
                }

            }
        }

        /// <summary>
        /// The veil numbers go under the attribute deluge_veils, the same text used as the name of
        /// the veils section element.
        /// </summary>
        protected static XmlElement SerializeZoneBindings(IEnumerable<IZone> zones, XmlDocument doc)
        {
            XmlElement zonesBindingsElement = doc.CreateElement(ZONE_BINDINGS);
            foreach (var zone in zones.Where(i => i.CountDelugeVeils > 0))
            {
                XmlElement zoneBindingElement = doc.CreateElement(BINDING);
                zoneBindingElement.SetAttribute(ZONE, zone.Number.ToString());
                zoneBindingElement.SetAttribute(DELUGE_VEILS, string.Join(",", zone.DelugeVeils.Select(i => i.Number.ToString()).ToArray()));
                zonesBindingsElement.AppendChild(zoneBindingElement);
            }

            return zonesBindingsElement;
        }

        /// <summary>
        /// An empty piece, such as one left by a trailing comma, makes int.Parse throw. Because all
        /// numbers are parsed before the first attach, none of this zone's veils are attached when
        /// that happens.
        /// </summary>
        protected static void DeserializeZoneBindings(XmlNode element, IConfiguration configuration)
        {
            foreach (XmlNode bindingElement in element.ChildNodes)
            {
                int zoneNumber = int.Parse(bindingElement.Attributes[ZONE].Value);
                foreach (int delugeVeilNumber in bindingElement.Attributes[DELUGE_VEILS].Value.Split(',').Select(i => i.Trim()).Select(i => int.Parse(i)).ToArray())
                {
                    configuration.AttachDelugeVeilToZone(zoneNumber, delugeVeilNumber);
                }

            }
        }

        protected static XmlElement SerializeDelugeVeilBindings(IEnumerable<IDelugeVeil> delugeVeils, XmlDocument doc)
        {
            XmlElement delugeVeilsBindingsElement = doc.CreateElement(DELUGE_VEIL_BINDINGS);
            foreach (var delugeVeil in delugeVeils.Where(i => i.CountSlaveSensors > 0))
            {
                XmlElement delugeVeilBindingElement = doc.CreateElement(BINDING);
                delugeVeilBindingElement.SetAttribute(DELUGE_VEIL, delugeVeil.Number.ToString());
                delugeVeilBindingElement.SetAttribute(SENSOR_ADDRESSES, string.Join(",", delugeVeil.SlaveSensors.Select(i => i.Address.ToString()).ToArray()));
                delugeVeilsBindingsElement.AppendChild(delugeVeilBindingElement);
            }

            return delugeVeilsBindingsElement;
        }

        /// <summary>
        /// The deluge_veils and sensors sections come before this one in files from Serialize, so
        /// the veil number and addresses refer to items already added.
        /// </summary>
        protected static void DeserializeDelugeVeilBindings(XmlNode element, IConfiguration configuration)
        {
            foreach (XmlNode bindingElement in element.ChildNodes)
            {
                int delugeVeilNumber = int.Parse(bindingElement.Attributes[DELUGE_VEIL].Value);
                foreach (DeviceAddress address in bindingElement.Attributes[SENSOR_ADDRESSES].Value.Split(',').Select(i => i.Trim()).Select(i => DeviceAddress.FromString(i)).ToArray())
                {
                    configuration.AttachSensorToDelugeVeil(delugeVeilNumber, address);
                }

            }
        }



        #endregion

        #region Serialize/Deserialize Configuration methods
        /// <summary>
        /// Builds the whole document in memory and returns it; nothing is written to disk here. The
        /// section order below is the order Deserialize will meet the sections in, and it puts each
        /// item ahead of the bindings that refer to it.
        /// </summary>
        public static XmlDocument Serialize(IConfiguration configuration)
        {
            XmlDocument doc = new XmlDocument();


            // No root exists yet, so DocumentElement is null and InsertBefore with a null
            // reference node appends the declaration as the first node. The configuration element
            // is appended after it, further down.
            XmlDeclaration xmlDeclaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmlDeclaration, root);

            XmlElement configurationElement = doc.CreateElement(CONFIGURATION);
            configurationElement.SetAttribute(NAME, configuration.Info.Name);
            configurationElement.SetAttribute(DESCRIPTION, configuration.Info.Description);
            configurationElement.SetAttribute(DEVICE_ADDRESS, configuration.Info.DeviceAddress.ToString());
            // check_sum is created empty before any child is added. It therefore already sits in
            // its final position, and the hash below is taken over this empty-valued form.
            // SetAttribute on an existing attribute later replaces only its value.
            configurationElement.SetAttribute(CHECK_SUM, "");
            configurationElement.AppendChild(SerialiseAreas(configuration.Areas, doc));
            configurationElement.AppendChild(SerialiseZones(configuration.Zones, doc));
            configurationElement.AppendChild(SerialiseDelugeVeils(configuration.DelugeVeils, doc));
            configurationElement.AppendChild(SerializeBKUs(configuration.MasterBKUs.Concat(configuration.BKUs), doc));
            configurationElement.AppendChild(SerializeKLs(configuration.KLs, doc));
            configurationElement.AppendChild(SerializeSensors(configuration.Sensors, doc));
            // All sensors go to both binding writers; each writer keeps only those with slave
            // sensors or slave zones.
            configurationElement.AppendChild(SerializeSensorBindings(configuration.Sensors, doc));
            configurationElement.AppendChild(SerializeExternalSensorBindings(configuration.Sensors, doc));
            configurationElement.AppendChild(SerializeZoneBindings(configuration.Zones, doc));
            configurationElement.AppendChild(SerializeDelugeVeilBindings(configuration.DelugeVeils, doc));

            // The hash covers the root element's full markup while check_sum is still empty;
            // Deserialize rebuilds that text by removing the stored hash from the loaded markup.
            string hash = CommonFunction.ComputeHash(configurationElement.OuterXml);
            configurationElement.SetAttribute(CHECK_SUM, hash);
            doc.AppendChild(configurationElement);
            return doc;

        }

        /// <summary>
        /// Fills the given configuration in place. Area 1 and zone 1 are updated rather than added,
        /// so the configuration passed in is treated as already containing them. A failure partway
        /// through throws and leaves whatever was already added.
        /// </summary>
        public static void Deserialize(string fileName, IConfiguration configuration)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, Load does not fetch external resources such as DTDs or entities
            // that the file names.
            doc.XmlResolver = null;
            doc.Load(fileName);
            XmlElement cfgElement = doc.DocumentElement;
            // A file without check_sum throws here. Removing the stored hash text turns the
            // attribute back into check_sum="", the form Serialize hashed. The recomputed hash is
            // compared with the stored one as a string, and a mismatch throws.
            string checkSum = cfgElement.Attributes[CHECK_SUM].Value;
            if (CommonFunction.ComputeHash(cfgElement.OuterXml.Replace(checkSum, "")).CompareTo(checkSum) != 0)
                throw new Exception("Неправильный файл конфигурации(ошибка контрольной суммы)");

            // Root attributes are copied before any section is read. name, description and
            // device_address are required, and device_address must parse as a byte, 0 to 255.
            configuration.SetName(cfgElement.Attributes[NAME].Value);
            configuration.SetDescription(cfgElement.Attributes[DESCRIPTION].Value);
            configuration.SetDeviceAddress(byte.Parse(cfgElement.Attributes[DEVICE_ADDRESS].Value));

            // Sections are handled in the order they appear, so a file must list items before the
            // bindings that name them. Element names not matched here reach the default case and
            // are skipped, and a repeated section is processed again.
            foreach (XmlNode element in cfgElement.ChildNodes)
            {
                switch (element.Name)
                {
                    // For item sections the loop over children runs here, one helper call per
                    // child; the binding helpers take the whole section and loop over it
                    // themselves.
                    case AREAS:
                        foreach (XmlNode areaElement in element.ChildNodes)
                        {
                            DeserializeArea(areaElement, configuration);
                        }
                        break;
                    case ZONES:
                        foreach (XmlNode zoneElement in element.ChildNodes)
                        {
                            DeserializeZone(zoneElement, configuration);
                        }
                        break;
                    case DELUGE_VEILS:
                        foreach (XmlNode delugeVeilElement in element.ChildNodes)
                        {
                            DeserializeDelugeVeil(delugeVeilElement, configuration);
                        }
                        break;
                    case BKUS:
                        foreach (XmlNode bkuElement in element.ChildNodes)
                        {
                            DeserializeBKU(bkuElement, configuration);
                        }
                        break;
                    case KLS:
                        foreach (XmlNode klElement in element.ChildNodes)
                        {
                            DeserializeKL(klElement, configuration);
                        }
                        break;
                    case SENSORS:
                        foreach (XmlNode sensorElement in element.ChildNodes)
                        {
                            DeserializeSensor(sensorElement, configuration);
                        }
                        break;
                    case SENSOR_BINDINGS:
                        DeserializeSensorBindings(element, configuration);
                        break;
                    case EXTERNAL_SENSOR_BIDNINGS:
                        DeserializeExternalSensorBindings(element, configuration);
                        break;
                    case ZONE_BINDINGS:
                        DeserializeZoneBindings(element, configuration);
                        break;
                    case DELUGE_VEIL_BINDINGS:
                        DeserializeDelugeVeilBindings(element, configuration);
                        break;
                    default:
                        break;
                }

            }
        }
        #endregion
    }
}
