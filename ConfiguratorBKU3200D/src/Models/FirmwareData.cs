/*
 * Holds a firmware image's bytes together with its version text, source file name and an info
 * object that pairs an id with the start address associated with that firmware.
 */
using ConfiguratorBKU3200D.ModbusExtension;
using System;
using System.Xml.Serialization;

namespace ConfiguratorBKU3200D.Models
{
    internal class FirmwareInfo : IFirmwareInfo
    {
        public int Id { get; set; }
        public int StartAddress { get; set; }
        public FirmwareInfo(int id, int startAddress)
        {
            Id = id;
            StartAddress = startAddress;
        }
    }
    internal class FirmwareData
    {
        public byte[] Data { get; set; }
        public string Version { get; set; }
        public string FileName { get; set; }
        public IFirmwareInfo Info { get; set; }
    }
}
