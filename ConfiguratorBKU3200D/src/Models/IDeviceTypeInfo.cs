/*
 * Describes one device type: id, name, display image, firmware info, an int sequence of relations
 * and its type setting.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace ConfiguratorBKU3200D.Models {
    interface IDeviceTypeInfo
    {
        int Id { get; }
        string Name { get; }

        ImageSource Image { get; }

        IFirmwareInfo FirmwareInfo { get; }

        IEnumerable<int> Relations { get; }
        IDeviceTypeSetting Setting { get; }
    }
}
