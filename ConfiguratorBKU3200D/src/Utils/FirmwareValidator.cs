using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Checks a firmware image against each known device type in order and returns the first type
    /// whose header passes; the returned data is the same array that was passed in.
    /// </summary>
    class FirmwareValidator
    {
        /// <summary>
        /// Проверка данных на корректность
        /// </summary>
        /// <param name="data">Данные прошивки</param>
        /// <param name="deviceTypes">Информация про типы устройст</param>
        public static FirmwareData Validate(byte[] data, IEnumerable<IDeviceTypeInfo> deviceTypes)
        {
            foreach (var q in deviceTypes.Where(i => i.FirmwareInfo != null))
            {
                // The header is 16 bytes at StartAddress; images too short to hold it are skipped
                // for this type rather than failing.
                if (data.Length >= q.FirmwareInfo.StartAddress + 16)
                {
                    // Определение типа прошивки
                    if (data[q.FirmwareInfo.StartAddress] == q.FirmwareInfo.Id)
                    {
                        // Выполнение проверки CRC
                        uint c1 = CRC.Calculate(data.Take(q.FirmwareInfo.StartAddress).ToArray()) +
                            CRC.Calculate(data.Skip(q.FirmwareInfo.StartAddress + 16).Take(data.Length - (q.FirmwareInfo.StartAddress + 16)).ToArray());

                        UInt32 c2 = 0;
                        // Stored checksum is little-endian at header offsets 8..11, e.g. bytes 78
                        // 56 34 12 give 0x12345678.
                        c2 |= data[q.FirmwareInfo.StartAddress + 8];
                        c2 |= ((UInt32)(data[q.FirmwareInfo.StartAddress + 9])) << 8;
                        c2 |= ((UInt32)(data[q.FirmwareInfo.StartAddress + 10])) << 16;
                        c2 |= ((UInt32)(data[q.FirmwareInfo.StartAddress + 11])) << 24;

                        // Version is the three header bytes after the signature byte, decoded with
                        // the system default code page.
                        string version = Encoding.Default.GetString(data.Skip(q.FirmwareInfo.StartAddress + 1).Take(3).ToArray());

                        if (c1 == c2)
                        {
                            return new FirmwareData
                            {
                                Data = data,
                                Info = q.FirmwareInfo,
                                Version = version
                            };
                        }
                    }
                }
            }
            // Reached when no type matches by both signature and checksum, including when
            // deviceTypes is empty.
            throw new IOException("Неизвестный тип прошивки");
        }

        /// <summary>
        /// Same as Validate but without the signature-byte check, so the first type whose checksum
        /// matches at its StartAddress wins, and list order decides ties.
        /// </summary>
        public static FirmwareData ValidateXML(byte[] data, IEnumerable<IDeviceTypeInfo> deviceTypes)
        {
            foreach (var q in deviceTypes.Where(i => i.FirmwareInfo != null))
            {
                if (data.Length >= q.FirmwareInfo.StartAddress + 16)
                {
                    // Выполнение проверки CRC
                    uint c1 = CRC.Calculate(data.Take(q.FirmwareInfo.StartAddress).ToArray()) +
                        CRC.Calculate(data.Skip(q.FirmwareInfo.StartAddress + 16).Take(data.Length - (q.FirmwareInfo.StartAddress + 16)).ToArray());

                    UInt32 c2 = 0;
                    c2 |= data[q.FirmwareInfo.StartAddress + 8];
                    c2 |= ((UInt32)(data[q.FirmwareInfo.StartAddress + 9])) << 8;
                    c2 |= ((UInt32)(data[q.FirmwareInfo.StartAddress + 10])) << 16;
                    c2 |= ((UInt32)(data[q.FirmwareInfo.StartAddress + 11])) << 24;

                    string version = Encoding.Default.GetString(data.Skip(q.FirmwareInfo.StartAddress + 1).Take(3).ToArray());

                    if (c1 == c2)
                    {
                        return new FirmwareData
                        {
                            Data = data,
                            Info = q.FirmwareInfo,
                            Version = version
                        };
                    }
                   
                }
            }
            throw new IOException("Неизвестный тип прошивки");
        }
    }
}
