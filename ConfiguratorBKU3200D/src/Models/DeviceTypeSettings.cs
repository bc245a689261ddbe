namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Limits of a BKU type: the line and slave BKU number ranges (their Count is the limit) and
    /// the number of external outputs and inputs of the system.
    /// </summary>
    internal class BKUTypeSetting : IDeviceTypeSetting
    {
        public Range RangeKLs { get; protected set; }
        public Range RangeBKUs { get; protected set; }
        public byte MaxNumberExternalOuput { get; protected set; }
        public byte MaxNumberExternalInput { get; protected set; }

        public BKUTypeSetting(Range kls, Range bkus, byte maxNumberExternalOuput, byte maxNumberExternalInput)
        {
            RangeKLs = kls;
            RangeBKUs = bkus;
            MaxNumberExternalOuput = maxNumberExternalOuput;
            MaxNumberExternalInput = maxNumberExternalInput;
        }
    }

    /// <summary>
    /// Sensor number range of a line type.
    /// </summary>
    internal class KLTypeSetting : IKLTypeSetting
    {
        public Range RangeSensors { get; protected set; }

        public KLTypeSetting(Range sensors)
        {
            RangeSensors = sensors;
        }
    }

    internal class SensorTypeSetting : ISensorTypeSetting
    {
        public bool IsExternal { get; protected set; }
        public bool IsExternalOutput { get; protected set; }
        public int NumSlaveSensors { get; protected set; }
        public int NumSlaveZones { get; protected set; }

        public SensorTypeSetting(bool isExternal, bool isExternalOutput, int maxNumberSlaveSensors, int maxNumberSlaveZones)
        {
            IsExternal = isExternal;
            IsExternalOutput = isExternalOutput;
            NumSlaveSensors = maxNumberSlaveSensors;
            NumSlaveZones = maxNumberSlaveZones;
        }
    }
}
