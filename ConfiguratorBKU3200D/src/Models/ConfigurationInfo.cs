/*
 * Settable configuration header whose device address defaults to 1 and whose name and description
 * default to empty.
 */
namespace ConfiguratorBKU3200D.Models
{
    class ConfigurationInfo : IConfigurationInfo
    {
        public int Version { get; set; }
        public byte DeviceAddress { get; set; } = 1;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
