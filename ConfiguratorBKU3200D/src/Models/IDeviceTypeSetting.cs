namespace ConfiguratorBKU3200D.Models {
    /// <summary>
    /// Limits that belong to one kind of device type (unit, line or sensor).
    /// </summary>
    interface IDeviceTypeSetting
    {
    }
}
