/*
 * Holds a line's type, address, owning unit and description together with its sensors, kept sorted
 * by sensor number; the line's own number is the KL part of its address.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Line under a BKU; holds its sensors keyed by number in ascending order.
    /// </summary>
    internal class KL : IKL
    {
        public IDeviceTypeInfo Type { get; protected set; }
        public DeviceAddress Address { get; protected set; }
        public int Number => Address.KL;
        public string Description { get; set; } = string.Empty;
        public IBKU BKU { get; protected set; }

        protected SortedDictionary<int, ISensor> sensors = new SortedDictionary<int, ISensor>();
        public IEnumerable<ISensor> Sensors => sensors.Values;
        public int CountSensors => sensors.Count;

        public KL(BKU bku, DeviceAddress address, IDeviceTypeInfo type)
        {
            BKU = bku;
            Address = address;
            Type = type;
        }

        public void AddSensor(Sensor sensor)
        {
            // Dictionary Add throws ArgumentException when a sensor with the same number is
            // already on the line.
            sensors.Add(sensor.Number, sensor);
        }

        public bool RemoveSensor(int number)
        {
            return sensors.Remove(number);
        }

        public bool ContainsSensor(int number)
        {
            return sensors.ContainsKey(number);
        }

        public ISensor GetSensor(int number)
        {
            // An absent number throws KeyNotFoundException; ContainsSensor can check first.
            return sensors[number];
        }

        public override string ToString()
        {
            return $"{Type.Name} {Address} {Description}";
        }
    }
}
