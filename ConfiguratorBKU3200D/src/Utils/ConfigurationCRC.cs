/*
 * Computes configuration checksums by packing each configured item into a small byte buffer,
 * running CRC.Calculate over it, and adding up the per-item results into one uint per table. Each
 * plural or per-module method filters and orders the items, then calls a singular overload that
 * builds the buffer for one item. The tables covered are modules, IKL items, sensors, areas,
 * zones, the startup tables, external inputs and outputs, external addresses, deluge veils and
 * zone bindings. No fields are kept, so the methods can be called in any order.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorBKU3200D.Utils
{
    class ConfigurationCRC
    {
        /// <summary>
        /// Подсчет КС модулей.
        /// </summary>
        public static uint CalculateBKU(IBKU bku)
        {
            // Each module becomes the 3 bytes {0, Number, Type.Id}, and the casts keep only the
            // low 8 bits: Number 2 with Type.Id 5 gives {0x00, 0x02, 0x05}, and Number 258 gives
            // the same bytes as Number 2.
            return CRC.Calculate(
                new byte[] {
                    0,
                    (byte)bku.Number,
                    (byte)bku.Type.Id
                }
            );
        }
        public static uint CalculateBKUs(IEnumerable<IBKU> bkus)
        {
            // Per-item CRCs are added rather than chained, so the total does not depend on
            // enumeration order, and it wraps modulo 2^32 in an unchecked context; an empty
            // sequence gives 0. The other summing methods combine their items the same way.
            uint result = 0;

            foreach (var bku in bkus)
            {
                result += CalculateBKU(bku);
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС клапанных линий.
        /// </summary>
        public static uint CalculateKL(IKL kl)
        {
            // Uses the same {0, Number, Type.Id} layout as a module, so an IKL and an IBKU with
            // equal Number and Type.Id produce equal CRCs.
            return CRC.Calculate(
                new byte[]
                {
                    0,
                    (byte)kl.Number,
                    (byte)kl.Type.Id
                }
            );
        }
        public static uint CalculateKLs(IEnumerable<IKL> kls)
        {
            uint result = 0;

            foreach (var kl in kls)
            {
                result += CalculateKL(kl);
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС датчиков.
        /// </summary>
        public static uint CalculateSensor(ISensor sensor)
        {
            // Zone is written as two bytes, high byte first: zone 300 (0x012C) gives {0x00, 0x01,
            // 0x2C, Type.Id, Number}. The ushort cast keeps only the low 16 bits of Zone.
            return CRC.Calculate(
                new byte[]
                {
                    0,
                    (byte)(((ushort)sensor.Zone >> 8) & 0xFF),
                    (byte)((ushort)sensor.Zone & 0xFF),
                    (byte)sensor.Type.Id,
                    (byte)sensor.Number
                }
            );
        }
        public static uint CalculateSensors(IEnumerable<ISensor> sensors)
        {
            uint result = 0;

            foreach (var sensor in sensors)
            {
                result += CalculateSensor(sensor);
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС охранных областей.
        /// </summary>
        public static uint CalculateArea(IArea area)
        {
            // Areas have no leading zero byte; the record is just {Number, NumberStarts}, each cut
            // to 8 bits.
            return CRC.Calculate(
                new byte[]
                {
                    (byte)area.Number,
                    (byte)area.NumberStarts
                }
            );
        }
        public static uint CalculateAreas(IEnumerable<IArea> areas)
        {
            uint result = 0;

            foreach (var area in areas)
            {
                result += CalculateArea(area);
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС зон.
        /// </summary>
        public static uint CalculateZone(IZone zone)
        {
            // The zone record is {ExtinguishmentDelay, Area}, and the zone's own Number does not
            // take part in it.
            return CRC.Calculate(
                new byte[]
                {
                    (byte)zone.ExtinguishmentDelay,
                    (byte)zone.Area
                }
            );
        }
        public static uint CalculateZones(IEnumerable<IZone> zones)
        {
            uint result = 0;

            foreach (var zone in zones)
            {
                result += CalculateZone(zone);
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС таблиц пусков версия 2.
        /// </summary>
        public static uint CalculateStartupTable2(IBKU bku)
        {
            uint result = 0;
            // Only sensors with at least one slave act as masters. Sorting by Address fixes the
            // visit order, although the sum would come out the same in any order.
            var masterSensors = bku.Sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address).ToArray();

            for (int i = 0; i < masterSensors.Length; i++)
            {
                var masterSensor = masterSensors[i];
                // Version 2 keeps only the slaves whose Address.KLA equals the master's; a master
                // left with none adds nothing.
                var slaveSensors = masterSensor.SlaveSensors.Where(ss => ss.Address.KLA == masterSensor.Address.KLA).ToArray();

                if (slaveSensors.Count() > 0)
                {
                    result += CalculateStartupTable2(masterSensor, slaveSensors);
                }
            }

            return result;
        }
        public static uint CalculateStartupTable2(ISensor masterSensor, IEnumerable<ISensor> sensors)
        {
            // The buffer holds the master's Number followed by one byte per slave Number in
            // enumeration order, so master 4 with slaves 7 and 9 gives {4, 7, 9}. Inside one
            // buffer, order does change the CRC.
            byte[] data = new byte[1 + sensors.Count()];

            data[0] = (byte)masterSensor.Number;

            int j = 1;
            foreach (var ss in sensors)
            {
                data[j] = (byte)ss.Number;
                j++;
            }

            return CRC.Calculate(data);
        }


        /// <summary>
        /// Подсчет КС таблиц пусков версия 3.
        /// </summary>
        public static uint CalculateStartupTable3(IBKU bku)
        {
            uint result = 0;
            var masterSensors = bku.Sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address).ToArray();

            for (int i = 0; i < masterSensors.Length; i++)
            {
                var masterSensor = masterSensors[i];
                // Version 3 takes the slaves under the same Address.BKUA as the master but with a
                // different Address.KLA.
                var slaveSensors = masterSensor.SlaveSensors.Where(ss => ss.Address.BKUA == masterSensor.Address.BKUA && ss.Address.KLA != masterSensor.Address.KLA).ToArray();

                if (slaveSensors.Count() > 0)
                {
                    result += CalculateStartupTable3(masterSensor, slaveSensors);
                }
            }

            return result;
        }
        public static uint CalculateStartupTable3(ISensor masterSensor, IEnumerable<ISensor> sensors)
        {
            // Each sensor takes two bytes, its KL.Number and then its Number, with the master
            // first: a master that is sensor 4 on KL 1, with one slave that is sensor 7 on KL 2,
            // gives {1, 4, 2, 7}.
            byte[] data = new byte[2 + sensors.Count() * 2];

            data[0] = (byte)masterSensor.KL.Number;
            data[1] = (byte)masterSensor.Number;

            int j = 2;
            foreach (var ss in sensors)
            {
                data[j] = (byte)ss.KL.Number;
                data[j + 1] = (byte)ss.Number;
                j += 2;
            }

            return CRC.Calculate(data);
        }

        /// <summary>
        /// Подсчет КС таблиц пусков версия 4.
        /// </summary>
        public static uint CalculateStartupTable4(IEnumerable<ISensor> sensors)
        {
            uint result = 0;
            var masterSensors = sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address).ToArray();

            foreach (var masterSensor in masterSensors)
            {
                // Version 4 keeps the slaves under the same Address.MainBKUA but a different
                // Address.BKUA than the master.
                var slaveSensors = masterSensor.SlaveSensors.Where(x => x.Address.MainBKUA == masterSensor.Address.MainBKUA && x.Address.BKUA != masterSensor.Address.BKUA).ToArray();

                if (slaveSensors.Count() > 0)
                {
                    result += CalculateStartupTable4(masterSensor, slaveSensors);
                }
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС основных таблиц пусков.
        /// </summary>
        public static uint CalculateStartupTableMaster(IBKU bku)
        {
            uint result = 0;
            var masterSensors = bku.Sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address).ToArray();

            foreach (var masterSensor in masterSensors)
            {
                var slaveSensors = masterSensor.SlaveSensors.Where(x => x.Address.MainBKUA == masterSensor.Address.MainBKUA)
                    .ToArray();

                // A master is counted here only if at least one of its slaves under the same
                // MainBKUA sits on a module whose Number differs from the master's module.
                // CalculateStartupTableSlave tests the exact negation, so each master lands in
                // exactly one of the two sums.
                if (slaveSensors.Where(i => i.KL.BKU.Number != masterSensor.KL.BKU.Number).Any())
                {
                    result += CalculateStartupTable4(masterSensor, slaveSensors);
                }
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС таблиц внешних выходов.
        /// </summary>
        public static uint CalculateExternOutputTable(IBKU bku)
        {
            uint result = 0;
            // A sensor takes part only when its ExternalOuputTypeId is above 0, and it then
            // contributes the CRC of its 7-byte output record.
            var masterSensors = bku.Sensors.Where(i => i.ExternalOuputTypeId > 0).OrderBy(s => s.Address).ToArray();

            foreach (var masterSensor in masterSensors)
            {
                result += CalculateExternalOutput(masterSensor);
            }

            return result;
        }

        public static uint CalculateExternInputTable(IBKU bku)
        {
            uint result = 0;
            // Works like the output table, but selects sensors by ExternalInputTypeId.
            var masterSensors = bku.Sensors.Where(i => i.ExternalInputTypeId > 0).OrderBy(s => s.Address).ToArray();

            foreach (var masterSensor in masterSensors)
            {
                result += CalculateExternalInput(masterSensor);
            }

            return result;
        }

        /// <summary>
        /// Подсчет КС основных таблиц пусков ведомых модулей.
        /// </summary>
        public static uint CalculateStartupTableSlave(IBKU bku)
        {
            uint result = 0;
            var masterSensors = bku.Sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address).ToArray();

            for (int i = 0; i < masterSensors.Length; i++)
            {
                var masterSensor = masterSensors[i];
                var slaveSensors = masterSensor.SlaveSensors.Where(ss => ss.Address.MainBKUA == masterSensor.Address.MainBKUA).ToArray();

                // All is true for an empty sequence, so a master with no slaves under its MainBKUA
                // is still counted here, and its buffer holds only its own 3-byte address.
                if (slaveSensors.All(x => x.KL.BKU.Number == masterSensor.KL.BKU.Number))
                {
                    result += CalculateStartupTable4(masterSensor, slaveSensors);
                }
            }

            return result;
        }
        public static uint CalculateStartupTable4(ISensor mSensor, IEnumerable<ISensor> sensors)
        {
            // The layout is 3 bytes per sensor, master first and then the slaves, each taken from
            // ConfiguratioinConverter.ConvertAddress of the module Number, KL Number and sensor
            // Number. The buffer size relies on each converted address being 3 bytes, because
            // CopyTo throws if one would run past the end.
            byte[] data = new byte[3 + sensors.Count() * 3];

            int j = 0;
            ConfiguratioinConverter.ConvertAddress((byte)mSensor.KL.BKU.Number, (byte)mSensor.KL.Number, (byte)mSensor.Number).CopyTo(data, j);
            j += 3;

            foreach (var ss in sensors)
            {
                ConfiguratioinConverter.ConvertAddress((byte)ss.KL.BKU.Number, (byte)ss.KL.Number, (byte)ss.Number).CopyTo(data, j);
                j += 3;
            }

            return CRC.Calculate(data);
        }

        /// <summary>
        /// Подсчет КС таблиц пусков версия 1.
        /// </summary>
        public static uint CalculateStartupTable(IEnumerable<ISensor> sensors)
        {
            uint result = 0;
            var masterSensors = sensors.Where(x => x.CountSlaveSensors > 0).OrderBy(s => s.Address).ToArray();

            foreach (var ms in masterSensors)
            {
                // Version 1 takes every slave, with no address filter.
                var slaveSensors = ms.SlaveSensors.ToArray();

                if (slaveSensors.Count() > 0)
                {
                    result += CalculateStartupTable(ms, slaveSensors);
                }
            }

            return result;
        }

        public static uint CalculateExternalInput(ISensor sensor)
        {
            // The record is the 3-byte address, the type id, the delay-reduction time, and then
            // ExternalInputZoneNumber high byte first, so zone 513 (0x0201) ends the buffer with
            // {0x02, 0x01}.
            byte[] data = new byte[7];
            int j = 0;

            ConfiguratioinConverter.ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.KL.Number, (byte)sensor.Number).CopyTo(data, j);
            j += 3;

            data[j++] = sensor.ExternalInputTypeId;
            data[j++] = sensor.ExternalInputDelayReductionTime;

            data[j++] = (byte)(((ushort)sensor.ExternalInputZoneNumber >> 8) & 0xFF);
            data[j++] = (byte)((ushort)sensor.ExternalInputZoneNumber & 0xFF);
            
            return CRC.Calculate(data);
        }
        public static uint CalculateExternalOutput(ISensor sensor)
        {
            byte[] data = new byte[7];
            int j = 0;

            ConfiguratioinConverter.ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.KL.Number, (byte)sensor.Number).CopyTo(data, j);
            j += 3;

            data[j++] = sensor.ExternalOuputTypeId;
            // The delay is cast to byte, so only its low 8 bits enter the checksum.
            data[j++] = (byte)sensor.ExternalOuputDelay;

            data[j++] = (byte)(((ushort)sensor.ExternalOuputZoneNumber >> 8) & 0xFF);
            data[j++] = (byte)((ushort)sensor.ExternalOuputZoneNumber & 0xFF);

            return CRC.Calculate(data);
        }

        public static uint CalculateStartupTable(ISensor mSensor, IEnumerable<ISensor> sensors)
        {
            // Builds the same bytes as the three-bytes-per-address CalculateStartupTable4
            // overload: the master's address, then each slave's address.
            byte[] data = new byte[3 + (sensors.Count() * 3)];

            int j = 0;
            ConfiguratioinConverter.ConvertAddress((byte)mSensor.KL.BKU.Number, (byte)mSensor.KL.Number, (byte)mSensor.Number).CopyTo(data, j);
            j += 3;

            foreach (var ss in sensors)
            {
                ConfiguratioinConverter.ConvertAddress((byte)ss.KL.BKU.Number, (byte)ss.KL.Number, (byte)ss.Number).CopyTo(data, j);
                j += 3;
            }

            return CRC.Calculate(data);
        }

        /// <summary>
        /// Подсчет КС таблиц внешних адресов датчиков.
        /// </summary>
        public static uint CalculateExternalAddresses(IEnumerable<ISensor> externalAddresses)
        {
            uint result = 0;

            // Sensors without slave zones are skipped.
            foreach (var ea in externalAddresses.Where(i => i.CountSlaveZones > 0))
            {
                result += CalculateExternalAddress(ea, ea.SlaveZones);
            }

            return result;
        }
        public static uint CalculateExternalAddress(ISensor sensor, IEnumerable<IZone> zones)
        {
            // After the sensor's 3-byte address, each slave zone Number is written as two bytes,
            // high byte first, so a sensor with zones 1 and 300 yields 3 + 4 = 7 bytes ending in
            // {0x00, 0x01, 0x01, 0x2C}.
            var data = new byte[3 + (zones.Count() * 2)];

            int j = 0;
            ConfiguratioinConverter.ConvertAddress((byte)sensor.KL.BKU.Number, (byte)sensor.KL.Number, (byte)sensor.Number).CopyTo(data, j);
            j += 3;
            foreach (var z in zones)
            {
                data[j++] = (byte)(((ushort)z.Number >> 8) & 0xFF);
                data[j++] = (byte)((ushort)z.Number & 0xFF);
            }

            return CRC.Calculate(data);
        }

        /// <summary>
        /// Подсчет КС таблицы завес оросителей.
        /// </summary>
        public static uint CalculateDelugeVeils(IBKU bku, IEnumerable<IDelugeVeil> delugeVeils)
        {
            uint result = 0;

            // Veils without slaves are dropped, and the rest are taken in order of Number.
            var linkedDelugeVeils = delugeVeils.Where(i => i.CountSlaveSensors > 0).OrderBy(i => i.Number);

            foreach (var delugeVeil in linkedDelugeVeils)
            {
                // Only slaves under the same Address.MainBKUA as the given module count; a veil
                // with none left is skipped, rather than hashing the veil number on its own.
                var slaveSensors = delugeVeil.SlaveSensors.Where(i => i.Address.MainBKUA == bku.Address.MainBKUA).ToArray();

                if (slaveSensors.Length == 0)
                {
                    continue;
                }

                result += CalculateDelugeVeil(delugeVeil, slaveSensors);
            }

            return result;
        }
        public static uint CalculateDelugeVeil(IDelugeVeil delugeVeil, IEnumerable<ISensor> slaveSensors)
        {
            // The buffer is the veil Number in one byte followed by each slave's 3-byte address,
            // so a veil with two slaves is 1 + 6 = 7 bytes.
            var data = new byte[1 + (slaveSensors.Count() * 3)];

            int j = 0;
            data[j++] = (byte)delugeVeil.Number;
            foreach (var slaveSensor in slaveSensors)
            {
                ConfiguratioinConverter.ConvertAddress((byte)slaveSensor.KL.BKU.Number, (byte)slaveSensor.KL.Number, (byte)slaveSensor.Number).CopyTo(data, j);
                j += 3;
            }

            return CRC.Calculate(data);
        }

        /// <summary>
        /// Подсчет КС таблицы привязок зон.
        /// </summary>
        public static uint CalculateZoneStarts(IEnumerable<IZone> zones)
        {
            uint result = 0;

            // Zones with no deluge veils are skipped.
            foreach (var z in zones.Where(i => i.CountDelugeVeils > 0))
            {
                result += CalculateZoneStarts(z);
            }

            return result;
        }
        public static uint CalculateZoneStarts(IZone zone)
        {
            // The buffer is sized from CountDelugeVeils while the loop walks DelugeVeils, so the
            // two must agree: zone 300 with veils 1 and 2 gives {0x01, 0x2C, 1, 2}.
            var data = new byte[2 + zone.CountDelugeVeils];

            int j = 0;
            data[j++] = (byte)(((ushort)zone.Number >> 8) & 0xFF);
            data[j++] = (byte)((ushort)zone.Number & 0xFF);
            foreach (var dv in zone.DelugeVeils)
            {
                data[j++] = (byte)dv.Number;
            }

            return CRC.Calculate(data);
        }
    }
}
