using System;
using System.Linq;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Address of a device as main BKU, slave BKU, line and sensor numbers; a part that does not
    /// apply is 0. Text form: "MainBKU.BKU.KL.Sensor", for example "1.2.3.4".
    /// </summary>
    class DeviceAddress : IComparable<DeviceAddress>, IComparable
    {
        public int MainBKU { get; }
        public int BKU { get; }
        public int KL { get; }
        public int Sensor { get; }

        public DeviceAddress(int mainBKU, int bku, int kl, int sensor)
        {
            MainBKU = mainBKU;
            BKU = bku;
            KL = kl;
            Sensor = sensor;
        }

        /// <summary>
        /// Addresses of the main BKU, the BKU and the line that this address lies under.
        /// </summary>
        public DeviceAddress MainBKUA => new DeviceAddress(MainBKU, 0, 0, 0);
        public DeviceAddress BKUA => new DeviceAddress(MainBKU, BKU, 0, 0);
        public DeviceAddress KLA => new DeviceAddress(MainBKU, BKU, KL, 0);

        /// <summary>
        /// Used as a filter: each non-zero part must match, a zero part matches any value, so
        /// (3,7,0,0) takes in everything under BKU 3.7.
        /// </summary>
        public bool InRange(DeviceAddress address)
        {
            return (MainBKU == 0 || MainBKU == address.MainBKU) &&
                   (BKU == 0 || BKU == address.BKU) &&
                   (KL == 0 || KL == address.KL) &&
                   (Sensor == 0 || Sensor == address.Sensor);
        }

        /// <summary>
        /// Orders by main BKU, then BKU, line and sensor; null comes first.
        /// </summary>
        public int CompareTo(DeviceAddress other)
        {
            if (other is null)
            {
                return 1;
            }
            int result = MainBKU.CompareTo(other.MainBKU);
            if (result == 0) result = BKU.CompareTo(other.BKU);
            if (result == 0) result = KL.CompareTo(other.KL);
            if (result == 0) result = Sensor.CompareTo(other.Sensor);
            return result;
        }

        public int CompareTo(object obj)
        {
            return CompareTo(obj as DeviceAddress);
        }

        public override string ToString()
        {
            return $"{MainBKU}.{BKU}.{KL}.{Sensor}";
        }

        /// <summary>
        /// Reads the text form. When strict is false the older three-part form "BKU.KL.Sensor" is
        /// also accepted and gives main BKU 0.
        /// </summary>
        public static DeviceAddress FromString(string text, bool strict = true)
        {
            var parts = text.Split('.').Select(i => int.Parse(i.Trim())).ToArray();
            if (parts.Length == 4)
            {
                return new DeviceAddress(parts[0], parts[1], parts[2], parts[3]);
            }
            if (!strict && parts.Length == 3)
            {
                return new DeviceAddress(0, parts[0], parts[1], parts[2]);
            }
            throw new FormatException($"Неправильный адрес {text}");
        }

        public override bool Equals(object obj)
        {
            return obj is DeviceAddress address && CompareTo(address) == 0;
        }

        public override int GetHashCode()
        {
            return ((MainBKU * 32 + BKU) * 32 + KL) * 256 + Sensor;
        }

        public static bool operator ==(DeviceAddress a, DeviceAddress b)
        {
            return a is null ? b is null : a.Equals(b);
        }

        public static bool operator !=(DeviceAddress a, DeviceAddress b)
        {
            return !(a == b);
        }
    }
}
