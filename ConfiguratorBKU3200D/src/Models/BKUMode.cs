namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Role of a unit. The names are written to and read from configuration files.
    /// </summary>
    enum BKUMode
    {
        MASTER,
        SINGLE,
        SLAVE,
        WORKMODE
    }

    /// <summary>
    /// The mode whose unit is addressed as unit 0 in the device description table.
    /// </summary>
    static class BKUModeType
    {
        public const BKUMode SingleCalc = BKUMode.MASTER;
    }

    /// <summary>
    /// Firmware generation of the unit; it chooses the register map.
    /// </summary>
    enum BKUFirmwareVersion
    {
        NEW,
        OLD
    }

    /// <summary>
    /// Line types with rules of their own.
    /// </summary>
    enum KLTypeId
    {
        BKI = 4
    }
}
