/*
 * Turns configuration objects into lists of ushort[] packets. Each item becomes a header plus a
 * data block. The header is 255, 255, a byte that is usually 0, and a table number. Some headers
 * then carry a packed 3-byte address or a 2-byte zone number. The list converters pass these
 * header and data pairs to PackageCreator and get the packets from CreatePackages, always with
 * MaxPacketSize. Several converters build packets once per master sensor or per deluge veil: they
 * clear the creator after each one and join the results. Everything is static, and the only shared
 * state is the read-only table constants.
 */
using System.Collections.Generic;
using ConfiguratorBKU3200D.Models;
using System.IO;
using System.Linq;

namespace ConfiguratorBKU3200D.Utils
{
    internal class ConfiguratioinConverter
    {
        /// <summary>
        /// Passed as the first argument to every CreatePackages call in this class.
        /// </summary>
        public static readonly byte MaxPacketSize = 244;
        /// <summary>
        /// Each table constant below is written at index 3 of the header built for that table.
        /// </summary>
        public static readonly byte DelugeVeilTable = 13;
        public static readonly byte ZoneStartTable = 12;
        public static readonly byte DeviceDescriptionTable = 5;
        public static readonly byte ZoneDescriptionTable = 6;
        public static readonly byte StartupTable2 = 2;
        public static readonly byte StartupTable3 = 3;
        public static readonly byte StartupTable4 = 4;
        /// <summary>
        /// BKUTable and KLTable share the value 1, so HeaderBKU and HeaderKL return identical
        /// bytes.
        /// </summary>
        public static readonly byte BKUTable = 1;
        public static readonly byte KLTable = 1;
        public static readonly byte SensorTable = 7;
        public static readonly byte ZoneTable = 10;
        public static readonly byte AreaTable = 9;
        public static readonly byte ExternalSensorTable = 14;
        public static readonly byte ExternalOutputTable = 15;
        public static readonly byte ExternalInputTable = 16;
        

        /// <summary>
        /// Packs the four fields into one int by OR-ing shifted values: type from bit 18, bkuNumber
        /// from bit 13, klNumber from bit 8, sensorNumber from bit 0. The result is written most
        /// significant byte first. For example, bku=1, kl=2, sensor=3, type=0 gives 0x2000|0x200|3
        /// = 0x2203, which becomes 00 00 22 03. The fields only stay separate while klNumber is
        /// below 32, because klNumber bits 13–15 fall on bkuNumber's bits.
        /// </summary>
        public static byte[] ConvertAddress4Bytes(byte bkuNumber, byte klNumber, byte sensorNumber, byte type)
        {
            var buff = new byte[4];
            var result = 0;
            result |= (type << 18);
            result |= (bkuNumber << 13);
            result |= (klNumber << 8);
            result |= (sensorNumber << 0);
            buff[0] = (byte)((result >> 24) & 0xFF);
            buff[1] = (byte)((result >> 16) & 0xFF);
            buff[2] = (byte)((result >> 8) & 0xFF);
            buff[3] = (byte)((result >> 0) & 0xFF);
            return buff;
        }

        /// <summary>
        /// Same packing as ConvertAddress4Bytes, but only bits 0–23 are kept, in three big-endian
        /// bytes. For example, bku=1, kl=2, sensor=3, type=1 gives 0x40000|0x2203 = 0x042203, which
        /// becomes 04 22 03. A type of 64 or more loses its upper bits.
        /// </summary>
        public static byte[] ConvertAddress(byte bkuNumber, byte klNumber, byte sensorNumber, byte type)
        {
            var buff = new byte[3];
            var result = 0;
            result |= (type << 18);
            result |= (bkuNumber << 13);
            result |= (klNumber << 8);
            result |= (sensorNumber);
            buff[0] = (byte)((result >> 16) & 0xFF);
            buff[1] = (byte)((result >> 8) & 0xFF);
            buff[2] = (byte)((result >> 0) & 0xFF);
            return buff;
        }

        /// <summary>
        /// Three-byte address with no type field. For example, bku=1, kl=2, sensor=3 gives 0x2203,
        /// which becomes 00 22 03. This is the form used in every header address, in the device
        /// description headers and in the start-table records.
        /// </summary>
        public static byte[] ConvertAddress(byte bkuNumber, byte klNumber, byte sensorNumber)
        {
            var buff = new byte[3];
            var result = 0;
            result |= (bkuNumber << 13);
            result |= (klNumber << 8);
            result |= (sensorNumber);
            buff[0] = (byte)((result >> 16) & 0xFF);
            buff[1] = (byte)((result >> 8) & 0xFF);
            buff[2] = (byte)((result >> 0) & 0xFF);
            return buff;
        }

        /// <summary>
        /// Two-byte big-endian zone number. For example, 300 becomes 0x01, 0x2C. Only the low 16
        /// bits survive.
        /// </summary>
        public static byte[] ConvertZone(int zoneNumber)
        {
            return new byte[] { (byte)((zoneNumber >> 8) & 0xFF), (byte)(zoneNumber & 0xFF) }; 
        }

        /// <summary>
        /// A plain 4-byte header. The data block carries the BKU address.
        /// </summary>
        public static byte[] HeaderBKU()
        {
            return new byte[]{255, 255, 0, BKUTable};
        }

        public static byte[] HeaderKL()
        {
            return new byte[]{255, 255, 0, KLTable};
        }

        /// <summary>
        /// A 7-byte header with the KL address at bytes 4–6. It uses sensor field 0 and the KL's
        /// type id.
        /// </summary>
        public static byte[] HeaderSensor(IKL kl)
        {
            var buff = new byte[] { 255, 255, 0, SensorTable, 0, 0, 0};
            ConvertAddress((byte)kl.BKU.Number, (byte)kl.Number, 0, (byte)kl.Type.Id).CopyTo(buff, 4);
            return buff;
        }

        public static byte[] HeaderZone()
        {
            return new byte[]{255, 255, 0, ZoneTable};
        }

        public static byte[] HeaderArea()
        {
            return new byte[]{255, 255, 0, AreaTable};
        }

        /// <summary>
        /// The BKU number comes from sensor.KL.BKU, but the KL number comes from sensor.Address.KL.
        /// The 3-byte address fills bytes 4–6.
        /// </summary>
        public static byte[] HeaderExternalAddress(ISensor sensor)
        {
            var buff = new byte[] { 255, 255, 0, ExternalSensorTable, 0, 0, 0 };
            ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.Address.KL, (byte)sensor.Number).CopyTo(buff, 4);
            return buff;
        }

        /// <summary>
        /// Used both for table 2 and by ConvertStartTables, which labels all of its records with
        /// table 2.
        /// </summary>
        public static byte[] HeaderStartupTable2(ISensor sensor)
        {
            var buff = new byte[] { 255, 255, 0, StartupTable2, 0, 0, 0 };
            ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.Address.KL, (byte)sensor.Number).CopyTo(buff, 4);
            return buff;
        }

        public static byte[] HeaderStartupTable3(ISensor sensor)
        {
            var buff = new byte[] { 255, 255, 0, StartupTable3, 0, 0, 0 };
            ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.Address.KL, (byte)sensor.Number).CopyTo(buff, 4);
            return buff;
        }

        /// <summary>
        /// Byte 2 is 7 here, while HeaderEXternalInput uses 6 and the other headers use 0. The
        /// address is built entirely from sensor.Address with type 0.
        /// </summary>
        public static byte[] HeaderEXternalOutput(ISensor sensor)
        {
            var buff = new byte[] { 255, 255, 7, ExternalOutputTable, 0, 0, 0 };
            ConvertAddress((byte)sensor.Address.BKU, (byte)sensor.Address.KL, (byte)sensor.Address.Sensor, 0).CopyTo(buff, 4);
            return buff;
        }

        public static byte[] HeaderEXternalInput(ISensor sensor)
        {
            var buff = new byte[] { 255, 255, 6, ExternalInputTable, 0, 0, 0 };
            ConvertAddress((byte)sensor.Address.BKU, (byte)sensor.Address.KL, (byte)sensor.Address.Sensor, 0).CopyTo(buff, 4);
            return buff;
        }

        public static byte[] HeaderStartupTable4(ISensor sensor)
        {
            var buff = new byte[] { 255, 255, 0, StartupTable4, 0, 0, 0 };
            ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.Address.KL, (byte)sensor.Number).CopyTo(buff, 4);
            return buff;
        }

        /// <summary>
        /// A 5-byte header whose last byte is the low byte of the veil number.
        /// </summary>
        public static byte[] HeaderDelugeVeil(IDelugeVeil delugeVeil)
        {
            return new byte[] { 255, 255, 0, DelugeVeilTable, (byte)delugeVeil.Number };
        } 

        /// <summary>
        /// The zone number goes big-endian into bytes 4–5, as in ConvertZone(int).
        /// </summary>
        public static byte[] HeaderZoneStartup(IZone zone)
        {
            return new byte[] { 255, 255, 0, ZoneStartTable, (byte)((zone.Number >> 8) & 0xFF), (byte)((zone.Number) & 0xFF) };
        }

        /// <summary>
        /// Chooses the address from the device's runtime type, checking IBKU first, then IKL, then
        /// ISensor. A BKU gives address bku.0.0, a KL gives bku.kl.0, and a sensor gives
        /// bku.kl.sensor.
        /// </summary>
        public static byte[] HeaderDeviceDescription(IDevice device)
        {
            var buff = new byte[] { 255, 255, 0, DeviceDescriptionTable, 0, 0, 0 };
            byte[] address = null;
            if (device is IBKU)
            {
                var bku = device as IBKU;
                // In SingleCalc mode the BKU is addressed as number 0 instead of its own number.
                address = ConvertAddress((bku.Mode == BKUModeType.SingleCalc ? (byte)0 : (byte)bku.Number),
                    0,
                    0);
            }
            else if (device is IKL)
            {
                var kl = device as IKL;
                address = ConvertAddress((byte)kl.BKU.Number,
                    (byte)kl.Number,
                    0);
            }
            else if (device is ISensor)
            {
                var sensor = device as ISensor;
                address = ConvertAddress((byte)sensor.KL.BKU.Number,
                    (byte)sensor.KL.Number,
                    (byte)sensor.Number);
            }
            // Only an IBKU, IKL or ISensor sets address. Any other device type leaves it null here.
            address.CopyTo(buff, 4);
            return buff;
        } 

        /// <summary>
        /// Same layout as HeaderZoneStartup, but with ZoneDescriptionTable.
        /// </summary>
        public static byte[] HeaderZoneDescription(IZone zone)
        {
            return new byte[] { 255, 255, 0, ZoneDescriptionTable, (byte)((zone.Number >> 8) & 0xFF), (byte)((zone.Number) & 0xFF) };
        }

        /// <summary>
        /// A 3-byte record with KL and sensor fields set to 0 and the BKU type id in the type bits.
        /// </summary>
        public static byte[] ConvertBKU(IBKU bku)
        {
            return ConvertAddress((byte)bku.Number, 0, 0, (byte)bku.Type.Id);
        }

        /// <summary>
        /// A 3-byte record with sensor field 0. It carries the owning BKU number and the KL type
        /// id.
        /// </summary>
        public static byte[] ConvertKL(IKL kl)
        {
            return ConvertAddress((byte) kl.BKU.Number, (byte) kl.Number, 0, (byte) kl.Type.Id);
        }

        /// <summary>
        /// A 4-byte record: sensor number, type id, then the sensor's zone as two big-endian bytes.
        /// </summary>
        public static byte[] ConvertSensor(ISensor sensor)
        {
            return new byte[] { (byte)sensor.Number, (byte)sensor.Type.Id, (byte)((sensor.Zone >> 8) & 0xFF), (byte)((sensor.Zone) & 0xFF) };
        }


        /// <summary>
        /// Two big-endian bytes for each slave zone. The buffer is sized from CountSlaveZones, so
        /// that count has to match how many items SlaveZones yields.
        /// </summary>
        public static byte[] ConvertExternalSensor(ISensor sensor)
        {
            var buff = new byte[sensor.CountSlaveZones*2];
            int i = 0;
            foreach (var zone in sensor.SlaveZones)
            {
                buff[i++] = (byte)((zone.Number >> 8) & 0xFF);
                buff[i++] = (byte)(zone.Number & 0xFF);
            }

            return buff;
        }

        /// <summary>
        /// A 2-byte record with the low bytes of the area number and of NumberStarts.
        /// </summary>
        public static byte[] ConvertArea(IArea area)
        {
            return new byte[] { (byte)area.Number, (byte)area.NumberStarts };
        }

        /// <summary>
        /// Builds an 8-byte command from the zone header. For example, delay=5 gives 255, 255, 4,
        /// 138, 0, 0, 5, 0. CommonFunction then turns it into ushorts.
        /// </summary>
        public static ushort[] ConvertZoneReductionDelay(int delay)
        {
            var buff = new byte[8];
            HeaderZone().CopyTo(buff, 0);
            // Replaces the 0 that HeaderZone puts in byte 2.
            buff[2] = 4;
            // Sets the top bit of the table byte, so ZoneTable 10 becomes 138.
            buff[3] |= 1 << 7;
            buff[4] = 0;
            buff[5] = 0;
            buff[6] = (byte)delay;
            buff[7] = 0;

            return CommonFunction.ConvertByteArrayToUShortArray(buff);
        }

        /// <summary>
        /// A 4-byte record: zone number high byte, zone number low byte, low byte of
        /// ExtinguishmentDelay, low byte of Area.
        /// </summary>
        public static byte[] ConvertZone(IZone zone)
        {
            return new byte[]
            {
                (byte) ((zone.Number >> 8) & 0xFF),
                (byte) (zone.Number & 0xFF),
                (byte) zone.ExtinguishmentDelay,
                (byte) zone.Area
            };
        }

        /// <summary>
        /// One byte per deluge veil number. The buffer is sized from CountDelugeVeils, which must
        /// equal the number of items DelugeVeils yields.
        /// </summary>
        public static byte[] ConvertZoneStarts(IZone zone)
        {
            var buff = new byte[zone.CountDelugeVeils];
            var i = 0;
            foreach (var r in zone.DelugeVeils)
            {
                buff[i++] = (byte)r.Number;
            }
            return buff;
        }

        /// <summary>
        /// One byte per slave: just the sensor number. Table 2 holds only slaves on the master's
        /// own KL.
        /// </summary>
        public static byte[] ConvertStartTable2(IEnumerable<ISensor> slaveSensors)
        {
            var count = slaveSensors.Count();
            var buff = new byte[count];
            var i = 0;
            foreach (var s in slaveSensors)
            {
                buff[i++] = (byte) s.Number;
            }

            return buff;
        }

        /// <summary>
        /// Two bytes per slave, KL number then sensor number. Table 3 holds slaves on the same BKU
        /// but on another KL.
        /// </summary>
        public static byte[] ConvertStartTable3(IEnumerable<ISensor> slaveSensors)
        {
            var count = slaveSensors.Count();
            var buff = new byte[count * 2];
            var i = 0;
            foreach (var s in slaveSensors)
            {
                buff[i] = (byte) s.KL.Number;
                buff[i + 1] = (byte) s.Number;
                i += 2;
            }

            return buff;
        }

        /// <summary>
        /// Three bytes per slave: the full bku.kl.sensor address.
        /// </summary>
        public static byte[] ConvertStartTable4(IEnumerable<ISensor> slaveSensors)
        {
            var count = slaveSensors.Count();
            var buff = new byte[count*3];
            var i = 0;
            foreach (var s in slaveSensors)
            {
                ConvertAddress((byte)s.KL.BKU.Number, (byte)s.KL.Number, (byte)s.Number).CopyTo(buff, i);
                i += 3;
            }

            return buff;
        }

        /// <summary>
        /// Builds the same bytes as ConvertStartTable4. ConvertStartTables calls it with all
        /// slaves, without any address filter.
        /// </summary>
        public static byte[] ConvertStartTable(IEnumerable<ISensor> slaveSensors)
        {
            var count = slaveSensors.Count();
            var buff = new byte[count * 3];
            var i = 0;
            foreach (var s in slaveSensors)
            {
                ConvertAddress((byte)s.KL.BKU.Number, (byte)s.KL.Number, (byte)s.Number).CopyTo(buff, i);
                i += 3;
            }

            return buff;
        }

        /// <summary>
        /// Сконвертировать БКУ
        /// </summary>
        public static IList<ushort[]> ConvertBKUs(IEnumerable<IBKU> items)
        {
            // FirstOrDefault enumerates the sequence once. An empty sequence, or one whose first
            // item is null, returns an empty list and never reaches PackageCreator.
            if (items.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            // Adds one header and 3-byte record pair per BKU. All of them go into a single
            // CreatePackages call, and the 3 passed with them equals the record width.
            var packetCreator = new PackageCreator();
            foreach (var bku in items)
            {
                packetCreator.AddData(HeaderBKU(), ConvertBKU(bku));
            }
            return packetCreator.CreatePackages(MaxPacketSize, 3, true); ;
        }

        /// <summary>
        /// Сконвертировать КЛ
        /// </summary>
        public static IList<ushort[]> ConvertKLs(IEnumerable<IKL> items)
        {
            if (items.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var packetCreator = new PackageCreator();
            foreach (var kl in items)
            {
                packetCreator.AddData(HeaderKL(), ConvertKL(kl));
            }
            return packetCreator.CreatePackages(MaxPacketSize, 3, true); ;
        }

        /// <summary>
        /// Сконвертировать КЛ ВХОДЫ
        /// </summary>
        public static IList<ushort[]> ConvertExternInputKL(IEnumerable<IKL> kls)
        {
            // Same empty check as ConvertBKUs. If nothing passes the filters below, the creator is
            // called with no data.
            if (kls.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            using (var ms = new MemoryStream())
            {
                var package = new PackageCreator();
                // Skips KLs with no sensors, and then sensors whose ExternalInputTypeId is 0. Each
                // remaining sensor becomes its own 4-byte record: type id, delay reduction time,
                // then the zone number big-endian.
                foreach (var kl in kls.Where(i => i.CountSensors > 0))
                {
                    foreach (var item in kl.Sensors.Where(i => i.ExternalInputTypeId > 0))
                    {
                        ms.WriteByte(item.ExternalInputTypeId);
                        ms.WriteByte(item.ExternalInputDelayReductionTime);
                        ms.WriteByte((byte)((item.ExternalInputZoneNumber >> 8) & 0xFF));
                        ms.WriteByte((byte)((item.ExternalInputZoneNumber) & 0xFF));
                        
                        package.AddData(HeaderEXternalInput(item), ms.ToArray());
                        // ToArray has already copied the bytes. Truncating the stream keeps the
                        // next sensor's record from starting with this one's bytes.
                        ms.SetLength(0);
                    }
                }

                return package.CreatePackages(MaxPacketSize, 2, true);
            }
        }

        /// <summary>
        /// Mirrors ConvertExternInputKL, using the output fields and HeaderEXternalOutput.
        /// </summary>
        public static IList<ushort[]> ConvertExternOutputKL(IEnumerable<IKL> kls)
        {
            if (kls.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            using (var ms = new MemoryStream())
            {
                var package = new PackageCreator();
                foreach (var kl in kls.Where(i => i.CountSensors > 0))
                {
                    foreach (var item in kl.Sensors.Where(i => i.ExternalOuputTypeId > 0))
                    {
                        ms.WriteByte(item.ExternalOuputTypeId);
                        // Only the low byte of ExternalOuputDelay is sent.
                        ms.WriteByte((byte)item.ExternalOuputDelay);
                        ms.WriteByte((byte)((item.ExternalOuputZoneNumber >> 8) & 0xFF));
                        ms.WriteByte((byte)((item.ExternalOuputZoneNumber) & 0xFF));

                        package.AddData(HeaderEXternalOutput(item), ms.ToArray());
                        ms.SetLength(0);
                    }
                }
                return package.CreatePackages(MaxPacketSize, 2, true);
            }
        }


        /// <summary>
        /// Сконвертировать КЛ
        /// </summary>
        public static IList<ushort[]> ConvertSensorsKL(IEnumerable<IKL> kls)
        {
            // Builds one record per KL rather than per sensor. The 4-byte records of all the KL's
            // sensors are joined under a single HeaderSensor carrying that KL's address.
            if (kls.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            using (var ms = new MemoryStream())
            {
                var package = new PackageCreator();
                foreach (var kl in kls.Where(i => i.CountSensors > 0))
                {
                    foreach (var s in kl.Sensors)
                    {
                        var buff = ConvertSensor(s);
                        ms.Write(buff, 0, buff.Length);
                    }
                    package.AddData(HeaderSensor(kl), ms.ToArray());
                    // Clears the stream after each KL, so every KL's data block holds only its own
                    // sensors.
                    ms.SetLength(0);
                }
                return package.CreatePackages(MaxPacketSize, 4, true);
            }
        }

        /// <summary>
        /// Convert external address sensors
        /// </summary>
        public static IList<ushort[]> ConvertExternalSensors(IEnumerable<ISensor> sensors)
        {
            if (sensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }
            using (var ms = new MemoryStream())
            {
                var package = new PackageCreator();
                // Sensors without slave zones are skipped. Each remaining sensor gets its own
                // HeaderExternalAddress record holding its zone list.
                foreach (var s in sensors.Where(i => i.CountSlaveZones > 0))
                {
                    var buff = ConvertExternalSensor(s);
                    ms.Write(buff, 0, buff.Length);
                    package.AddData(HeaderExternalAddress(s), ms.ToArray());
                    ms.SetLength(0);
                }
                return package.CreatePackages(MaxPacketSize, 2, true);
            }
        }

        /// <summary>
        /// Сконвертировать Области
        /// </summary>
        public static IList<ushort[]> ConvertAreas(IEnumerable<IArea> areas)
        {
            // All areas are joined into one data block under a single HeaderArea. It is 2 bytes
            // per area, so 3 areas make 6 bytes.
            if (areas.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            using (var ms = new MemoryStream())
            {
                foreach (var a in areas)
                {
                    var buff = ConvertArea(a);
                    ms.Write(buff, 0, buff.Length);
                }
                var packageCreator = new PackageCreator();
                packageCreator.AddData(HeaderArea(), ms.ToArray());
                return packageCreator.CreatePackages(MaxPacketSize, 2, true);
            }
        }

        /// <summary>
        /// Сконвертировать Шлейфы\Зоны
        /// </summary>
        public static IList<ushort[]> ConvertZones(IEnumerable<IZone> zones)
        {
            // All zones go into one data block of 4 bytes per zone under one HeaderZone.
            if (zones.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            using (var ms = new MemoryStream())
            {
                foreach (var z in zones)
                {
                    var buff = ConvertZone(z);
                    ms.Write(buff, 0, buff.Length);
                }
                var packageCreator = new PackageCreator();
                packageCreator.AddData(HeaderZone(), ms.ToArray());
                // This is the only whole-list converter that passes false as the last argument to
                // CreatePackages.
                return packageCreator.CreatePackages(MaxPacketSize, 4, false);
            }
        }

        /// <summary>
        /// Сконвертировать Таблицу 13
        /// </summary>
        public static IList<ushort[]> ConvertDelugeVeils(IBKU bku, IEnumerable<IDelugeVeil> delugeVeils)
        {
            // The empty check runs before the filters below. If every veil is then filtered out,
            // the result is still an empty list.
            if (delugeVeils.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var result = new List<ushort[]>();
            var packageCreator = new PackageCreator();
            foreach (var delugeVeil in delugeVeils.Where(i=>i.CountSlaveSensors > 0))
            {
                // Keeps only slaves whose MainBKUA equals the given BKU's, so the output for each
                // BKU lists just its own part of each veil.
                var items = delugeVeil.SlaveSensors.Where(i=>i.Address.MainBKUA == bku.Address.MainBKUA).ToArray();
                if (!items.Any())
                    continue;
                var buff = new byte[items.Length * 3];
                var i = 0;
                foreach (var s in items)
                {
                    ConvertAddress((byte)s.KL.BKU.Number, (byte)s.KL.Number, (byte)s.Number).CopyTo(buff, i);
                    i += 3;
                }
                packageCreator.AddData(HeaderDelugeVeil(delugeVeil), buff);
                // !result.Any() is true only until some earlier veil has produced packets. Each
                // veil is packed separately, and the creator is cleared so its data doesn't carry
                // into the next veil.
                result.AddRange(packageCreator.CreatePackages(MaxPacketSize, 3, !result.Any()));
                packageCreator.ClearData();
            }

            return result;
        }

        /// <summary>
        /// Сконвертировать Таблицу 2
        /// </summary>
        public static IList<ushort[]> ConvertStartTables2(IEnumerable<ISensor> sensors)
        {
            if (sensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            // Masters are the sensors with slaves, sorted by Address. A second empty check covers
            // the case where none of them has any.
            var orderSensors = sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address);
            if (orderSensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var result = new List<ushort[]>();
            var packageCreator = new PackageCreator();
            foreach (var mSensor in orderSensors)
            {
                // Table 2 keeps only slaves whose KLA equals the master's. Masters left with no
                // such slaves add nothing.
                var slaveSensors = mSensor.SlaveSensors.Where(x => x.Address.KLA == mSensor.Address.KLA).ToArray();
                if (slaveSensors.Length > 0)
                {
                    packageCreator.AddData(HeaderStartupTable2(mSensor), ConvertStartTable2(slaveSensors));
                    // The last argument is true until the first master that yields packets. If a
                    // call returns none, the next master still passes true.
                    var packs = packageCreator.CreatePackages(MaxPacketSize, 1, !result.Any());
                    packageCreator.ClearData();
                    result.AddRange(packs);
                }
            }

            return result;
        }

        /// <summary>
        /// Сконвертировать Таблицу 3
        /// </summary>
        public static IList<ushort[]> ConvertStartTables3(IEnumerable<ISensor> sensors)
        {
            if (sensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var orderSensors = sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address);
            if (orderSensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var result = new List<ushort[]>();
            var packageCreator = new PackageCreator();
            foreach (var mSensor in orderSensors)
            {
                // Same BKUA as the master but a different KLA. Slaves on the master's own KL go to
                // table 2, and those on other BKUs go to table 4.
                var slaveSensors = mSensor.SlaveSensors.Where(x => x.Address.BKUA == mSensor.Address.BKUA && x.Address.KLA != mSensor.Address.KLA).ToArray();
                if (slaveSensors.Length > 0)
                {
                    packageCreator.AddData(HeaderStartupTable3(mSensor), ConvertStartTable3(slaveSensors));
                    var packs = packageCreator.CreatePackages(MaxPacketSize, 2, !result.Any());
                    packageCreator.ClearData();
                    result.AddRange(packs);
                }
            }

            return result;
        }

        /// <summary>
        /// Сконвертировать Таблицу 4
        /// </summary>
        public static IList<ushort[]> ConvertStartTables4(IEnumerable<ISensor> sensors)
        {
            if (sensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var orderSensors = sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address);
            if (orderSensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var result = new List<ushort[]>();
            var packageCreator = new PackageCreator();
            foreach (var mSensor in orderSensors)
            {
                // Same MainBKUA as the master but a different BKUA, so a slave under another main
                // BKU appears in none of tables 2–4.
                var slaveSensors = mSensor.SlaveSensors.Where(x => (x.Address.MainBKUA == mSensor.Address.MainBKUA && x.Address.BKUA != mSensor.Address.BKUA)).ToArray();
                if (slaveSensors.Length > 0)
                {
                    packageCreator.AddData(HeaderStartupTable4(mSensor), ConvertStartTable4(slaveSensors));
                    var packs = packageCreator.CreatePackages(MaxPacketSize, 3, !result.Any());
                    packageCreator.ClearData();
                    result.AddRange(packs);
                }
            }

            return result;
        }

        /// <summary>
        /// Сконвертировать Таблицы
        /// </summary>
        public static IList<ushort[]> ConvertStartTables(IEnumerable<ISensor> sensors)
        {
            if (sensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var orderSensors = sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address);
            if (orderSensors.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }

            var result = new List<ushort[]>();
            var bkuSet = new HashSet<int>();
            var isOn = false;
            var packageCreator = new PackageCreator();
            foreach (var mSensor in orderSensors)
            {
                // No address filter here: every slave of the master is written as a 3-byte
                // address.
                var slaveSensors = mSensor.SlaveSensors.ToArray();
                if (!slaveSensors.Any())
                    continue;

                var resetTable = false;
                // resetTable is true for the first master that has any slave on another BKU. Among
                // masters with only local slaves, it is true for the first one seen on each BKU.
                // All other masters get false.
                if (slaveSensors.Any(i => i.KL.BKU.Number != mSensor.KL.BKU.Number))
                {
                    if (!isOn)
                    {
                        isOn = true;
                        resetTable = true;
                    }
                }
                else
                {
                    if (!bkuSet.Contains(mSensor.KL.BKU.Number))
                    {
                        resetTable = true;
                        bkuSet.Add(mSensor.KL.BKU.Number);
                    }
                }
                // Every master is written under a table-2 header, whichever kind of slaves it has.
                // The flag worked out above, not !result.Any(), decides CreatePackages' last
                // argument.
                packageCreator.AddData(HeaderStartupTable2(mSensor), ConvertStartTable(slaveSensors));
                var packs = packageCreator.CreatePackages(MaxPacketSize, 3, resetTable);
                packageCreator.ClearData();
                result.AddRange(packs);
            }

            return result;
        }

        /// <summary>
        /// Convert list zone starts
        /// </summary>
        public static IList<ushort[]> ConvertZoneStarts(IEnumerable<IZone> zones)
        {
            // Zones without deluge veils are skipped. Each remaining zone becomes one record of
            // 1-byte veil numbers, and all of them go to one CreatePackages call.
            if (zones.FirstOrDefault() == null)
            {
                return new List<ushort[]>();
            }
            var packageCreator = new PackageCreator();
            foreach (var z in zones.Where(i=>i.CountDelugeVeils > 0))
            {
                packageCreator.AddData(HeaderZoneStartup(z), ConvertZoneStarts(z));
            }

            return packageCreator.CreatePackages(MaxPacketSize, 1, true); ;
        }

        /// <summary>
        /// convert to package zones descriptions
        /// </summary>
        public static IList<ushort[]> ConvertZoneDescriptions(IEnumerable<IZone> zones)
        {
            // There is no empty check here, so CreatePackages runs even when no zone has a
            // description.
            var packetCreator = new PackageCreator();
            // Null and empty descriptions are skipped. Each remaining zone is sent as its own
            // record, with the text converted by CommonFunction.ConvertUnicodeRus.
            foreach (var z in zones.Where(i=>i.Description!=null && i.Description.Length > 0))
            {
                packetCreator.AddData(HeaderZoneDescription(z), CommonFunction.ConvertUnicodeRus(z.Description));
            }
            return packetCreator.CreatePackages(MaxPacketSize, 0, true); ;
        }

        /// <summary>
        /// convert to package devices descriptions
        /// </summary>
        public static IList<ushort[]> ConvertDeviceDescriptions(IEnumerable<IDevice> devices)
        {
            // Same pattern as ConvertZoneDescriptions, with headers from HeaderDeviceDescription.
            // A device that is not an IBKU, IKL or ISensor but has a description reaches that
            // method's null address.
            var packetCreator = new PackageCreator();
            foreach (var d in devices.Where(i=>i.Description != null && i.Description.Length > 0))
            {
                packetCreator.AddData(HeaderDeviceDescription(d), CommonFunction.ConvertUnicodeRus(d.Description));
            }

            return packetCreator.CreatePackages(MaxPacketSize, 0, true); ;
        }
    }
}
