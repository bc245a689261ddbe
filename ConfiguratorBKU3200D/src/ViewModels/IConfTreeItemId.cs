/*
 * Identifies a tree node by its type, device address and number.
 */
using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels {
    interface IConfTreeItemId
    {
        ConfTreeItemType Type { get; }
        DeviceAddress Address { get; }
        int Number { get; }
    }
}
