/*
 * Finds which device type a firmware image belongs to by checking a 16-byte header at each type's
 * StartAddress, for every type that has firmware info. A stored CRC in that header is compared
 * with one computed over the rest of the image. The first type that passes yields a FirmwareData
 * holding the image, that type's info and a three-character version; if none passes, an
 * IOException is thrown. Validate also requires the header's first byte to equal the type's Id,
 * while ValidateXML relies on the CRC alone.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace ConfiguratorBKU3200D.Utils
{
    class FirmwareValidator
    {
        /// <summary>
        /// Проверка данных на корректность
        /// </summary>
        /// <param name="data">Данные прошивки</param>
        /// <param name="deviceTypes">Информация про типы устройст</param>
        public static FirmwareData Validate(byte[] data, IEnumerable<IDeviceTypeInfo> deviceTypes)
        {
            foreach (var deviceType in deviceTypes.Where(i => i.FirmwareInfo != null))
            {
                // An image too short to hold the whole header at this StartAddress is skipped for
                // this type.
                if (data.Length >= deviceType.FirmwareInfo.StartAddress + 16)
                {
                    // Определение типа прошивки
                    if (data[deviceType.FirmwareInfo.StartAddress] == deviceType.FirmwareInfo.Id)
                    {
                        // Выполнение проверки CRC
                        uint computedCrc = CRC.Calculate(data.Take(deviceType.FirmwareInfo.StartAddress).ToArray()) +
                            CRC.Calculate(data.Skip(deviceType.FirmwareInfo.StartAddress + 16).Take(data.Length - (deviceType.FirmwareInfo.StartAddress + 16)).ToArray());

                        // The computed checksum is the uint-wrapping sum of CRC.Calculate over the
                        // bytes before the header and over those after it, so all 16 header bytes,
                        // including the stored value, are left out. The stored value comes from
                        // header bytes 8-11, least significant first; with StartAddress 256 the
                        // header spans 256-271 and the CRC sits at 264-267.
                        UInt32 storedCrc = 0;
                        storedCrc |= data[deviceType.FirmwareInfo.StartAddress + 8];
                        storedCrc |= ((UInt32)(data[deviceType.FirmwareInfo.StartAddress + 9])) << 8;
                        storedCrc |= ((UInt32)(data[deviceType.FirmwareInfo.StartAddress + 10])) << 16;
                        storedCrc |= ((UInt32)(data[deviceType.FirmwareInfo.StartAddress + 11])) << 24;

                        // The version is header bytes 1-3 decoded with Encoding.Default.
                        string version = Encoding.Default.GetString(data.Skip(deviceType.FirmwareInfo.StartAddress + 1).Take(3).ToArray());

                        // A type whose Id matches but whose CRC differs does not end the search;
                        // later types are still tried.
                        if (computedCrc == storedCrc)
                        {
                            return new FirmwareData
                            {
                                Data = data,
                                Info = deviceType.FirmwareInfo,
                                Version = version
                            };
                        }
                    }
                }
            }
            throw new IOException("Неизвестный тип прошивки");
        }

        /// <summary>
        /// Same header and CRC checks as Validate, but without comparing the Id byte. The first
        /// type in deviceTypes whose CRC matches is chosen, so their order decides between types
        /// that both fit.
        /// </summary>
        public static FirmwareData ValidateXML(byte[] data, IEnumerable<IDeviceTypeInfo> deviceTypes)
        {
            foreach (var deviceType in deviceTypes.Where(i => i.FirmwareInfo != null))
            {
                if (data.Length >= deviceType.FirmwareInfo.StartAddress + 16)
                {
                    // Выполнение проверки CRC
                    uint computedCrc = CRC.Calculate(data.Take(deviceType.FirmwareInfo.StartAddress).ToArray()) +
                        CRC.Calculate(data.Skip(deviceType.FirmwareInfo.StartAddress + 16).Take(data.Length - (deviceType.FirmwareInfo.StartAddress + 16)).ToArray());

                    UInt32 storedCrc = 0;
                    storedCrc |= data[deviceType.FirmwareInfo.StartAddress + 8];
                    storedCrc |= ((UInt32)(data[deviceType.FirmwareInfo.StartAddress + 9])) << 8;
                    storedCrc |= ((UInt32)(data[deviceType.FirmwareInfo.StartAddress + 10])) << 16;
                    storedCrc |= ((UInt32)(data[deviceType.FirmwareInfo.StartAddress + 11])) << 24;

                    string version = Encoding.Default.GetString(data.Skip(deviceType.FirmwareInfo.StartAddress + 1).Take(3).ToArray());

                    if (computedCrc == storedCrc)
                    {
                        return new FirmwareData
                        {
                            Data = data,
                            Info = deviceType.FirmwareInfo,
                            Version = version
                        };
                    }
                   
                }
            }
            throw new IOException("Неизвестный тип прошивки");
        }
    }
}
