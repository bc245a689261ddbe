using System.Collections.Generic;
using System.Windows.Media;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// A device type read from the device description file. ConfigurationSetting fills in its
    /// image, firmware info and related types.
    /// </summary>
    internal class DeviceTypeInfo : IDeviceTypeInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public ImageSource Image { get; set; }
        public IFirmwareInfo FirmwareInfo { get; set; }
        public IEnumerable<int> Relations { get; set; } = new List<int>();
        public IDeviceTypeSetting Setting { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
