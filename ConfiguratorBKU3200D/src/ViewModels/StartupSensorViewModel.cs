/*
 * A startup-tree node for a sensor that keeps only the sensor's address and starts with an empty
 * list of attached items.
 */
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using System.Collections.ObjectModel;

namespace ConfiguratorBKU3200D.ViewModels
{
    class StartupSensorViewModel: NotifyPropertyChanged, IStartupItem
    {
        public DeviceAddress Address { get; protected set; }
        public ObservableCollection<IStartupItem> AttachedSensors { get; protected set; }
        public StartupSensorViewModel(ISensor sensor)
        {
            Address = sensor.Address;
            AttachedSensors = new ObservableCollection<IStartupItem>();
        }
    }
}
