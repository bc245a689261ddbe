/*
 * A startup tree entry: a device address with an observable list of attached sensor entries.
 */
using ConfiguratorBKU3200D.Models;
using System.Collections.ObjectModel;

namespace ConfiguratorBKU3200D.ViewModels {
    interface IStartupItem
    {
        DeviceAddress Address { get; }
        ObservableCollection<IStartupItem> AttachedSensors { get; }
    }
}
