/*
 * Converts a configuration model to XML and back. Serialize(configuration) writes the full file:
 * controllers, KL lines and sensors under Devices, then areas and zones with their triggering
 * sensor addresses under Locations. It then adds the startup table, deluge curtain and
 * external-address sections and stamps a hash of the whole Configuration element into CheckSum.
 * Serialize(configuration, bku) writes only one controller and its sensors' zone links, with
 * dotted sensor numbers and no name or checksum. Deserialize checks that hash, then rebuilds the
 * model section by section through IConfiguration's Add, Attach and Set calls, so devices must be
 * read before anything that looks sensors up.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Linq;
using System.Xml;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// All members are static; each protected helper builds or reads one element and is chained
    /// from the public Serialize and Deserialize methods.
    /// </summary>
    class ConfigurationXmlSerializer
    {
        #region Константы для записи в xml
        /// <summary>
        /// Element and attribute names shared by writing and reading; renaming one stops files
        /// saved with the old name from loading.
        /// </summary>
        private const string ID = "Id";
        private const string MODE = "Mode";

        private const string MASTER = "Master";
        private const string SLAVE = "Slave";

        private const string MASTER_ZONE = "Master_Zone";

        private const string SLAVE_SENSOR_ADDRESS = "SlaveSensorAddress";
        private const string MAX_NUMBER_STARTS = "MaxCountStart";
        private const string FIRE_TIME = "FireTime";
        private const string MASTER_ID = "MasterId";

        private const string SENSOR = "Sensor";
        private const string TYPE = "Type";
        private const string SENSOR_ADDRESS = "SensorAddress";

        private const string AREA = "Area";
        private const string ZONE = "Zone";


        private const string BKU = "BKU";

        private const string KL = "KL";

        /// <summary>
        /// Names both the section element and each curtain inside it; Deserialize tells them apart
        /// only by depth, matching section names among the root's direct children.
        /// </summary>
        private const string DELUGE_VEIL = "DelugeVeil";
        /// <summary>
        /// Like DELUGE_VEIL, used for the section and for each entry inside it.
        /// </summary>
        private const string EXTERNAL_ADDRESS = "ExternalAddress";

        private const string CONFIGURATION = "Configuration";
        private const string CHECKSUM = "CheckSum";
        private const string DEVICES = "Devices";
        private const string LOCATIONS = "Locations";
        private const string DEVICE_STARTUP_TABLE = "DeviceStartupTable";
        private const string DEVICE_NUMBER = "DeviceNumber";
        private const string NAME = "Name";
        private const string DESCRIPTION = "Description";

        private const string EXTERNAL_OUPUT_TYPE = "ExternalOuputType";

        #endregion



        #region Методы сериализации

        /// <summary>
        /// Сериализовать устройство в модель
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        protected static XmlElement SerializeDevice(XmlDocument doc, IDevice device, string typeName, bool forARM)
        {
            // Each device element carries Id and the type's Id. Description is added only when
            // non-empty, which is why the readers treat it as optional.
            XmlElement result = doc.CreateElement(typeName);
            result.SetAttribute(ID, device.Number.ToString());
            if (device.Description != null && device.Description != string.Empty)
            {
                result.SetAttribute(DESCRIPTION, device.Description);
            }
            result.SetAttribute(TYPE, device.Type.Id.ToString());

            return result;
        }

        /// <summary>
        /// Сериализовать BKU вместе со всеми датчиками пленин в модель
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="bku"></param>
        /// <returns></returns>
        protected static XmlElement SerializeBKU(XmlDocument doc, IBKU bku, bool forARM)
        {
            // Starts from the common device attributes, then nests children according to the
            // controller's mode.
            XmlElement element = SerializeDevice(doc, bku, BKU, forARM);
            element.SetAttribute(MODE, bku.Mode.ToString());

            switch (bku.Mode)
            {
                case BKUMode.MASTER:
                    //Присваиваем для ведущей БКУ ID = 0, т.к. это не нужно
                    element.SetAttribute(ID, "0");
                    // Each child controller is serialized recursively and nested inside the master
                    // element.
                    foreach (var item in bku.BKUs)
                    {
                        element.AppendChild(SerializeBKU(doc, item, forARM));
                    }
                    break;
                case BKUMode.SINGLE:
                    {
                        // A single controller is wrapped in a synthetic element with Id 0, the
                        // same type and Mode MASTER, so at the top level it looks like a real
                        // master. DeserializeBKU recognises this wrapper by its first child's Mode
                        // of SINGLE.
                        XmlElement master = doc.CreateElement(BKU);
                        master.SetAttribute(ID, "0");
                        master.SetAttribute(TYPE, bku.Type.Id.ToString());
                        master.SetAttribute(MODE, BKUMode.MASTER.ToString());
                        master.AppendChild(element);
                        foreach (var kl in bku.KLs)
                        {
                            element.AppendChild(SerializeKL(doc, kl, forARM));
                        }
                        // The wrapper, not the single controller's own element, is returned; the
                        // KLs sit inside the inner element.
                        return master;
                    }
                // Slave controllers hold their KL lines directly and are reached through the
                // MASTER branch's recursion.
                case BKUMode.SLAVE:
                    foreach (var kl in bku.KLs)
                    {
                        element.AppendChild(SerializeKL(doc, kl, forARM));
                    }
                    break;
            }

            return element;
        }

        /// <summary>
        /// Сериализовать KL вместе со всеми датчиками в модель
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="kl"></param>
        /// <returns></returns>
        protected static XmlElement SerializeKL(XmlDocument doc, IKL kl, bool forARM)
        {
            // A KL element nests one Sensor element per sensor with only the common device
            // attributes; the sensors' zone and link data go into the Locations and table sections
            // instead.
            XmlElement element = SerializeDevice(doc, kl, KL, forARM);
            foreach (var sensor in kl.Sensors)
            {
                element.AppendChild(SerializeDevice(doc, sensor, SENSOR, forARM));
            }
            return element;
        }

        /// <summary>
        /// Сериализовать датчик в модель
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="sensor"></param>
        /// <returns></returns>
        protected static XmlElement SerializeSensor(XmlDocument doc, ISensor sensor, bool forARM)
        {
            // Produces the same element as the Sensor children written by SerializeKL.
            return SerializeDevice(doc, sensor, SENSOR, forARM);
        }

        /// <summary>
        /// Сериализовать Area вместе с зонами в модель
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="area"></param>
        /// <param name="bku">если != null, то сериализована зона только конкретного bku</param>
        /// <returns></returns>
        protected static XmlElement SerializeArea(XmlDocument doc, IArea area, IBKU bku, bool forARM)
        {
            // An Area holds its number, its maximum start count and one Zone element per zone; the
            // optional controller is passed down so each zone can filter its sensors.
            XmlElement areaElement = doc.CreateElement(AREA);
            areaElement.SetAttribute(ID, area.Number.ToString());
            areaElement.SetAttribute(MAX_NUMBER_STARTS, area.NumberStarts.ToString());
            foreach (var zone in area.Zones)
            {
                areaElement.AppendChild(SerializeZone(doc, zone, bku, forARM));
            }

            return areaElement;
        }

        /// <summary>
        /// Сериализовать зону в модель
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="zone"></param>
        /// <param name="bku">если != null, то сериализована зона только конкретного bku</param>
        /// <returns></returns>
        protected static XmlElement SerializeZone(XmlDocument doc, IZone zone, IBKU bku, bool forARM)
        {
            XmlElement zoneElement = doc.CreateElement(ZONE);
            zoneElement.SetAttribute(ID, zone.Number.ToString());
            // FireTime carries the zone's extinguishment delay, which DeserializeZone writes back
            // into the same setting.
            zoneElement.SetAttribute(FIRE_TIME, zone.ExtinguishmentDelay.ToString());
            if (zone.Description != null && zone.Description != string.Empty)
            {
                zoneElement.SetAttribute(DESCRIPTION, zone.Description);
            }

            // With no controller, every sensor of the zone is listed; otherwise only the sensors
            // whose Address.MainBKUA equals bku.Address.
            foreach (var sensor in bku == null ? zone.Sensors : zone.Sensors.Where(i => i.Address.MainBKUA == bku.Address))
            {
                zoneElement.AppendChild(SerializeSensorZone(doc, sensor, forARM));
            }
            return zoneElement;
        }


        /// <summary>
        /// Сериализовать Адрес датчика которым зона начинает пожаротушение
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="sensor"></param>
        /// <returns></returns>
        protected static XmlElement SerializeSensorZone(XmlDocument doc, ISensor sensor, bool forARM)
        {
            var sensorNode = doc.CreateElement(SENSOR_ADDRESS);
            // For the per-controller output, the text is the controller, KL and sensor numbers
            // joined by dots: controller 2, KL 3, sensor 5 gives "2.3.5". The full file uses the
            // address's own text, which DeviceAddress.FromString parses on load.
            if (forARM)
            {
                sensorNode.InnerText = $"{sensor.KL.BKU.Number}.{sensor.KL.Number}.{sensor.Number}";
            }
            else
            {
                sensorNode.InnerText = sensor.Address.ToString();

            }
            return sensorNode;
        }

        /// <summary>
        /// Сериализовать таблицу запуска привязки датчиков к главному
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        protected static XmlElement SerializeDeviceStartupTables(XmlDocument doc, IConfiguration configuration)
        {
            XmlElement devicesElement = doc.CreateElement(DEVICE_STARTUP_TABLE);
            // Only sensors with at least one slave sensor get a Master entry, in descending
            // address order, so a configuration without links yields an empty DeviceStartupTable
            // element.
            var sensors = configuration.Sensors.Where(s => s.CountSlaveSensors > 0).OrderByDescending(s => s.Address);

            foreach (var sensor in sensors)
            {
                var firstStart = SerializeDeviceStartupTable(doc, sensor);
                devicesElement.AppendChild(firstStart);
            }

            return devicesElement;
        }


        /// <summary>
        /// Сериализовать таблицу запуска привязки датчиков к главному
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="sensor"></param>
        /// <returns></returns>
        protected static XmlElement SerializeDeviceStartupTable(XmlDocument doc, ISensor sensor)
        {
            // Master carries the sensor's address as an attribute and one Slave child per linked
            // sensor; DeserializeDeviceStartupTable reads the same attribute at both levels.
            XmlElement firstStart = doc.CreateElement(MASTER);
            firstStart.SetAttribute(SENSOR_ADDRESS, sensor.Address.ToString());
            foreach (var slaveSensor in sensor.SlaveSensors)
            {
                XmlElement secondStart = doc.CreateElement(SLAVE);
                secondStart.SetAttribute(SENSOR_ADDRESS, slaveSensor.Address.ToString());
                firstStart.AppendChild(secondStart);
            }

            return firstStart;
        }


        /// <summary>
        /// Section element holding one DelugeVeil child per curtain in the model, built by the
        /// per-curtain overload of the same name.
        /// </summary>
        protected static XmlElement SerializeDelugeVeil(XmlDocument doc, IConfiguration model)
        {
            XmlElement result = doc.CreateElement(DELUGE_VEIL);
            foreach (var item in model.DelugeVeils)
            {
                var delugeVeil = SerializeDelugeVeil(doc, item);
                result.AppendChild(delugeVeil);
            }

            return result;
        }


        /// <summary>
        /// One entry per sensor: its address as an attribute and a Zone child carrying the Id of
        /// each zone it triggers, read back by DeserializeExternalAddresses.
        /// </summary>
        protected static XmlElement SerializeExternalAddress(XmlDocument doc, ISensor sensor)
        {
            XmlElement firstStart = doc.CreateElement(EXTERNAL_ADDRESS);
            firstStart.SetAttribute(SENSOR_ADDRESS, sensor.Address.ToString());
            foreach (var zone in sensor.SlaveZones)
            {
                XmlElement secondStart = doc.CreateElement(ZONE);
                secondStart.SetAttribute(ID, zone.Number.ToString());
                firstStart.AppendChild(secondStart);
            }

            return firstStart;
        }

        /// <summary>
        /// Сериализовать внешнего исполнительное устройство
        /// </summary>
        /// <param name="configuration"></param>
        /// <returns></returns>
        protected static XmlElement SerializeExternalAddresses(XmlDocument doc, IConfiguration configuration)
        {
            XmlElement external = doc.CreateElement(EXTERNAL_ADDRESS);
            // Only sensors with at least one slave zone are written, in descending address order,
            // as in the startup table.
            var sensors = configuration.Sensors.Where(s => s.CountSlaveZones > 0).OrderByDescending(s => s.Address);

            foreach (var sensor in sensors)
            {
                XmlElement el = SerializeExternalAddress(doc, sensor);
                external.AppendChild(el);
            }

            return external;
        }


        /// <summary>
        /// Сериализовать дренчерную завесу
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="delugeVeil"></param>
        /// <returns></returns>
        protected static XmlElement SerializeDelugeVeil(XmlDocument doc, IDelugeVeil delugeVeil)
        {
            XmlElement firstStart = doc.CreateElement(DELUGE_VEIL);


            // After the Id come Master_Zone children holding zone numbers as text, then
            // SlaveSensorAddress children holding sensor addresses as text. On load they are told
            // apart by element name, so their order does not matter.
            firstStart.SetAttribute(ID, delugeVeil.Number.ToString());
            foreach (var zone in delugeVeil.MasterZones)
            {
                XmlElement masterZone = doc.CreateElement(MASTER_ZONE);
                masterZone.InnerText = zone.Number.ToString();
                firstStart.AppendChild(masterZone);
            }

            foreach (var slaveSensor in delugeVeil.SlaveSensors)
            {
                XmlElement sensor = doc.CreateElement(SLAVE_SENSOR_ADDRESS);
                sensor.InnerText = slaveSensor.Address.ToString();
                firstStart.AppendChild(sensor);
            }

            return firstStart;
        }

        /// <summary>
        /// Сериализовать только для конкретной БКУ
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="serializebleBKU"></param>
        /// <returns></returns>
        public static XmlDocument Serialize(IConfiguration configuration, IBKU serializebleBKU)
        {
            // No Name, Description or CheckSum is written here, and Deserialize reads those
            // attributes unconditionally, so it cannot load this output.
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            // The new document has no root yet, so DocumentElement is null and InsertBefore with a
            // null reference node appends the declaration. The Configuration element appended
            // later then follows it.
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);

            XmlElement conf = doc.CreateElement(CONFIGURATION);
            XmlElement devices = doc.CreateElement(DEVICES);
            XmlElement locations = doc.CreateElement(LOCATIONS);

            // Only the given controller goes under Devices, with forARM set so sensor addresses
            // become dotted numbers; the startup table, curtain and external-address sections are
            // left out.
            devices.AppendChild(SerializeBKU(doc, serializebleBKU, true));

            foreach (var area in configuration.Areas)
            {
                // Every area is written, but each zone lists only sensors matching this
                // controller.
                locations.AppendChild(SerializeArea(doc, area, serializebleBKU, true));
            }
            conf.AppendChild(devices);
            conf.AppendChild(locations);

            doc.AppendChild(conf);

            return doc;
        }

        //Только для базы
        public static XmlDocument Serialize(IConfiguration configuration)
        {
            XmlDocument doc = new XmlDocument();
            XmlDeclaration xmldecl;
            xmldecl = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(xmldecl, root);

            XmlElement conf = doc.CreateElement(CONFIGURATION);
            // Name, Description and the device number are written as attributes, and Deserialize
            // reads all three back into ConfigurationInfo.
            conf.SetAttribute(NAME, configuration.Info.Name);
            conf.SetAttribute(DESCRIPTION, configuration.Info.Description);
            conf.SetAttribute(DEVICE_NUMBER, configuration.Info.DeviceAddress.ToString());
            // CheckSum is set empty first so the attribute is already in place when the hash is
            // taken. Deserialize recreates that state by deleting the stored hash text from the
            // element's markup.
            conf.SetAttribute(CHECKSUM, "");

            XmlElement devices = doc.CreateElement(DEVICES);
            XmlElement locations = doc.CreateElement(LOCATIONS);

            // Each top-level controller brings its whole subtree; single ones come out wrapped in
            // a master element.
            foreach (var item in configuration.MasterBKUs)
            {
                devices.AppendChild(SerializeBKU(doc, item, false));
            }

            foreach (var area in configuration.Areas)
            {
                // Passing null writes every sensor of every zone, and forARM false keeps full
                // addresses.
                locations.AppendChild(SerializeArea(doc, area, null, false));
            }

            // Deserialize handles sections in document order, and the later sections look sensors
            // and zones up by address or number, so Devices and Locations must come first.
            conf.AppendChild(devices);
            conf.AppendChild(locations);

            conf.AppendChild(SerializeDeviceStartupTables(doc, configuration));

            conf.AppendChild(SerializeDelugeVeil(doc, configuration));

            conf.AppendChild(SerializeExternalAddresses(doc, configuration));

            // Hashed after all sections are appended and before the element joins the document, so
            // exactly the Configuration element's markup, with CheckSum empty, is covered.
            var hash = CommonFunction.ComputeHash(conf.OuterXml);
            conf.SetAttribute(CHECKSUM, hash);

            doc.AppendChild(conf);

            return doc;
        }
        #endregion


        #region Методы десериазии

        /// <summary>
        /// Десериализация таблицы запуска
        /// </summary>
        /// <param name="stNode"></param>
        /// <param name="model"></param>
        protected static void DeserializeDeviceStartupTable(XmlNode stNode, IConfiguration model)
        {
            // A parsed MainBKU of 0 becomes 1, in line with DeserializeBKU, which reads the Id 0
            // written for masters as 1; the same rewrite recurs in the other address readers.
            var mastarSensorAddress = DeviceAddress.FromString(stNode.Attributes[SENSOR_ADDRESS].Value, false);
            if (mastarSensorAddress.MainBKU == 0)
            {
                mastarSensorAddress = new DeviceAddress(1, mastarSensorAddress.BKU, mastarSensorAddress.KL, mastarSensorAddress.Sensor);
            }
            // The master is looked up once, and each Slave child is resolved the same way and
            // linked to it, so both sensors must already exist from the Devices section.
            var masterSensor = model.GetSensor(mastarSensorAddress);            
            foreach (XmlNode node in stNode.ChildNodes)
            {
                var slaveSensorAddress = DeviceAddress.FromString(node.Attributes[SENSOR_ADDRESS].Value, false);
                if (slaveSensorAddress.MainBKU == 0)
                {
                    slaveSensorAddress = new DeviceAddress(1, slaveSensorAddress.BKU, slaveSensorAddress.KL, slaveSensorAddress.Sensor);
                }
                var slaveSensor = model.GetSensor(slaveSensorAddress);
                // The link uses the addresses of the sensors found, not the parsed ones.
                model.AttachSensorToSensor(masterSensor.Address, slaveSensor.Address);
            }
        }

        /// <summary>
        /// Десериализация БКУ
        /// </summary>
        /// <param name="element"></param>
        /// <param name="configuration"></param>
        /// <param name="parentBKU"></param>
        protected static void DeserializeBKU(XmlNode element, IConfiguration configuration, IBKU parentBKU)
        {
            string description = element.Attributes[DESCRIPTION]?.Value;
            int id = int.Parse(element.Attributes[ID].Value);
            // Id 0 is what SerializeBKU writes for masters and wrappers; it is read as 1.
            if (id == 0) id = 1;            
            int typeId = int.Parse(element.Attributes[TYPE].Value);


            // Mode is parsed by enum name, the same text BKUMode.ToString wrote; an unknown name
            // makes Enum.Parse throw.
            BKUMode mode = (BKUMode)Enum.Parse(typeof(BKUMode), element.Attributes[MODE].Value);
            switch (mode)
            {
                case BKUMode.MASTER:
                    // SerializeBKU wraps a single controller in a master element that is no unit
                    // of its own, so that wrapper adds nothing.
                    IBKU master = element.FirstChild?.Attributes?[MODE]?.Value == BKUMode.SINGLE.ToString() ? null : configuration.AddMasterBKU(id, typeId);
                    // Children are read with the new master as parent, or null for a wrapper. A
                    // slave child then registers under that parent's number, while the single
                    // controller inside a wrapper needs no parent.
                    foreach (var node in element.ChildNodes)
                    {
                        DeserializeBKU((XmlNode)node, configuration, master);
                    }

                    break;
                case BKUMode.SINGLE:
                    {
                        // A single controller's children are KL elements.
                        IBKU bku = configuration.AddSingleBKU(id, typeId);
                        foreach (var node in element.ChildNodes)
                        {
                            DeserializeKL((XmlNode)node, bku, configuration);
                        }
                    }
                    break;
                case BKUMode.SLAVE:
                    {
                        // The slave is added under its parent's number, so it can only be read
                        // through a master element's recursion.
                        IBKU bku = configuration.AddSlaveBKU(parentBKU.Number, id, typeId);

                        foreach (var node in element.ChildNodes)
                        {
                            DeserializeKL((XmlNode)node, bku, configuration);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Десериализация КЛ
        /// </summary>
        /// <param name="element"></param>
        /// <param name="bku"></param>
        /// <param name="configuration"></param>
        protected static void DeserializeKL(XmlNode element, IBKU bku, IConfiguration configuration)
        {
            var description = element.Attributes[DESCRIPTION]?.Value;
            // Id is parsed as a byte, so a KL number above 255 or a missing Id makes loading
            // throw.
            var number = Byte.Parse(element.Attributes[ID]?.Value);
            var typeId = Int32.Parse(element.Attributes[TYPE]?.Value);            
            // The KL is attached using the main and local controller parts of its controller's
            // address.
            var kl = configuration.AddKL(bku.Address.MainBKU, bku.Address.BKU, number, typeId);

            foreach (var node in element.ChildNodes)
            {
                DeserializeSensor((XmlNode)node, kl, configuration);
            }


        }

        /// <summary>
        /// Десериализация датчика
        /// </summary>
        /// <param name="element"></param>
        /// <param name="kl"></param>
        /// <param name="configuration"></param>
        protected static void DeserializeSensor(XmlNode element, IKL kl, IConfiguration configuration)
        {
            // The sensor number is a byte, as for KLs.
            var number = Byte.Parse(element.Attributes[ID]?.Value);
            var typeId = Int32.Parse(element.Attributes[TYPE]?.Value);
            var description = element.Attributes[DESCRIPTION]?.Value;

            // AddSensor's defaults create the sensor in zone 1, with no curtain or linked sensors.
            // Those links are restored afterwards from the Locations, table and curtain sections.
            var sensor = configuration.AddSensor(kl.Address.MainBKU, kl.Address.BKU, kl.Number, number, typeId, "", 0);
            // Description is null when the attribute was left out because it was empty on save.
            configuration.SetSensorDescription(sensor.Address, description);
        }

        /// <summary>
        /// Десериализация участка
        /// </summary>
        /// <param name="element"></param>
        /// <param name="configuration"></param>
        protected static void DeserializeArea(XmlNode element, IConfiguration configuration)
        {
            var id = Int32.Parse(element.Attributes[ID]?.Value);
            var numberStarts = Int32.Parse(element.Attributes[MAX_NUMBER_STARTS]?.Value);

            IArea area;
            // Area 1 is fetched and only its start count updated, so the configuration must
            // already contain it; every other Id is added.
            if (id == 1)
            {
                area = configuration.GetArea(1);
                configuration.SetAreaNumberStarts(1, numberStarts);
                
            }
            else
               area = configuration.AddArea(id, numberStarts);


            foreach (var node in element.ChildNodes)
                DeserializeZone((XmlNode)node, area, configuration);
        }

        /// <summary>
        /// Десериализация зоны
        /// </summary>
        /// <param name="element"></param>
        /// <param name="area"></param>
        /// <param name="configuration"></param>
        protected static void DeserializeZone(XmlNode element, IArea area, IConfiguration configuration)
        {
            string description = element.Attributes[DESCRIPTION]?.Value;
            var zoneNumber = Int32.Parse(element.Attributes[ID]?.Value);
            var fireTime = Int32.Parse(element.Attributes[FIRE_TIME]?.Value);


            IZone zone;

            // Zone 1 is treated like area 1: fetched and given the stored delay rather than added.
            if (zoneNumber == 1)
            {
                zone = configuration.GetZone(1);
                configuration.SetZoneExtinguishmentDelay(1, fireTime);   
            }
            else
            {
                // The XML holds no reduction delay, so added zones take the default from settings.
                zone = configuration.AddZone(area.Number, zoneNumber, fireTime, configuration.Setting.ZoneSettings.DefaultReductionDelay);
            }

            foreach (var node in element.ChildNodes)
                DeserializeSensorZone((XmlNode)node, zone, configuration);
        }

        /// <summary>
        /// Десериализация срабатывания датчика в зоне
        /// </summary>
        /// <param name="element"></param>
        /// <param name="zone"></param>
        /// <param name="configuration"></param>
        protected static void DeserializeSensorZone(XmlNode element, IZone zone, IConfiguration configuration)
        {
            var address = DeviceAddress.FromString(element.InnerText, false);
            if (address.MainBKU == 0)
            {
                address = new DeviceAddress(1, address.BKU, address.KL, address.Sensor);
            }

            // The triggering sensor must already exist from Devices; it is linked by the address
            // of the sensor found.
            var sensor = configuration.GetSensor(address);
            configuration.AttachSensorToZone(zone.Number, sensor.Address);
        }

        protected static void DeserializeDelugeVeil(XmlNode node, IConfiguration configuration)
        {
            var delugeVeilNumber = Int32.Parse(node.Attributes[ID].Value);

            var delugeVeil = configuration.AddDelugeVeil(delugeVeilNumber);
            // Children are dispatched by element name; names other than Master_Zone and
            // SlaveSensorAddress are ignored.
            foreach (var item in node.ChildNodes.Cast<XmlNode>())
            {
                
                switch (item.Name)
                {
                    case MASTER_ZONE:
                        
                        // Master_Zone text is a bare zone number.
                        var itemZone = Int32.Parse(item.InnerText);
                        configuration.AttachDelugeVeilToZone(itemZone, delugeVeil.Number);
                        break;
                    case SLAVE_SENSOR_ADDRESS:
                        var slaveSensorAddress = DeviceAddress.FromString(item.InnerText, false);
                        if (slaveSensorAddress.MainBKU == 0)
                        {
                            slaveSensorAddress = new DeviceAddress(1, slaveSensorAddress.BKU, slaveSensorAddress.KL, slaveSensorAddress.Sensor);
                        }
                        // Here the sensor is attached by the parsed address, with no GetSensor
                        // lookup.
                        configuration.AttachSensorToDelugeVeil(delugeVeil.Number, slaveSensorAddress);
                        break;
                }
            }
        }

        /// <summary>
        /// Десериализация сработавших зон от внешнего устройства
        /// </summary>
        /// <param name="node"></param>
        /// <param name="configuration"></param>
        protected static void DeserializeExternalAddresses(XmlNode node, IConfiguration configuration)
        {

            var masterAddress = DeviceAddress.FromString(node.Attributes[SENSOR_ADDRESS].Value, false);
            if (masterAddress.MainBKU == 0)
            {
                masterAddress = new DeviceAddress(1, masterAddress.BKU, masterAddress.KL, masterAddress.Sensor);
            }
            configuration.GetSensor(masterAddress);

            foreach (var item in node.ChildNodes.Cast<XmlNode>())
            {
                var zoneNumber = int.Parse(item.Attributes[ID].Value);
                configuration.GetZone(zoneNumber);
                // Each Zone child's Id is linked to the external sensor at masterAddress.
                configuration.AttachZoneToExternalSensor(masterAddress, zoneNumber);

                
            }
        }



        #endregion

        public static Configuration Deserialize(string fileName, IConfigurationSetting settings)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the file are not fetched.
            doc.XmlResolver = null;
            doc.Load(fileName);

            var node = doc.DocumentElement;
            var checksum = node.Attributes[CHECKSUM].Value;
            // Removing the stored hash text from the markup brings it back to CheckSum="", the
            // state Serialize hashed. Any other change to the markup since saving makes the
            // comparison fail.
            var sourceChecksum = node.OuterXml.Replace(checksum, "");

            var hash = CommonFunction.ComputeHash(sourceChecksum);


            // A mismatch stops loading before any model object is created.
            if (hash.CompareTo(checksum) != 0)
            {
                throw new Exception("Неправильный файл конфигурации(ошибка контрольной суммы)");
            }


            // Name, Description and DeviceNumber must all be present, and DeviceNumber must fit in
            // a byte.
            ConfigurationInfo info = new ConfigurationInfo()
            {
                
                Name = node.Attributes[NAME].Value,
                Description = node.Attributes[DESCRIPTION].Value,
                DeviceAddress = Byte.Parse(node.Attributes[DEVICE_NUMBER].Value)
            };
            Configuration conf = new Configuration(settings, info);

            foreach (XmlNode item in node.ChildNodes)
            {
                // Sections are handled in the order they appear, and unknown names are skipped;
                // the new configuration is filled in place by the helpers.
                switch (item.Name)
                {
                    case DEVICES:
                        foreach (var child in item.ChildNodes)
                        {
                            // Top-level controllers have no parent; slaves get theirs through the
                            // recursion.
                            DeserializeBKU((XmlNode)child, conf, null);
                        }
                        break;
                    case LOCATIONS:
                        foreach (var child in item.ChildNodes)
                        {
                            DeserializeArea((XmlNode)child, conf);
                        }
                        break;
                    case DEVICE_STARTUP_TABLE:
                        foreach (var child in item.ChildNodes)
                        {
                            DeserializeDeviceStartupTable((XmlNode)child, conf);
                        }
                        break;
                    case DELUGE_VEIL:
                        foreach (var child in item.ChildNodes)
                        {
                            DeserializeDelugeVeil((XmlNode)child, conf);
                        }
                        break;
                    case EXTERNAL_ADDRESS:
                        foreach (var child in item.ChildNodes)
                        {
                            DeserializeExternalAddresses((XmlNode)child, conf);
                        }
                        break;
                    default:
                        break;
                }
            }

            return conf;
        }
    }
}
