// The namespaces below are named by usings of Configuration.cs, FirmwareData.cs and
// SensorsViewModel.cs and hold no types of this program.

namespace ConfiguratorBKU3200D.Converters.DeviceTypes { }

namespace ConfiguratorBKU3200D.ModbusExtension { }

namespace ConfiguratorBKU3200D.EditWindows { }
