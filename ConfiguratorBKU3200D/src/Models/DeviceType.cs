namespace ConfiguratorBKU3200D.Enums
{
    /// <summary>
    /// Sensor types that start no extinguishing; the values are their type ids in the device
    /// description file.
    /// </summary>
    enum DeviceType
    {
        MK_VIK = 8,
        MK_VIK_S = 9,
        IPT_A = 10
    }
}
