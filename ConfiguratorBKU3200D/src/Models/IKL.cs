/*
 * A KL device holding numbered sensors, with a link back to its BKU and lookup by sensor number.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface IKL : IDevice
    {
        IEnumerable<ISensor> Sensors { get; }
        IBKU BKU { get; }

        bool ContainsSensor(int number);

        int CountSensors { get; }

        ISensor GetSensor(int number);
    }
}
