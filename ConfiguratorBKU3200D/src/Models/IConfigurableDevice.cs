using System.Collections.ObjectModel;

namespace ConfiguratorBKU3200D.Models {
    /// <summary>
    /// Node of the tree of units chosen for writing or verifying a configuration.
    /// </summary>
    interface IConfigurableDevice
    {
        string Name { get; }
        DeviceAddress Address { get; }
        ObservableCollection<IConfigurableDevice> Childs { get; }
        bool IsSelected { get; set; }
    }
}
