/*
 * Models a BKU unit that holds KL units and child BKU units, each in a sorted dictionary keyed by
 * its Number, so enumeration runs in ascending number order. For a master, Sensors gathers sensors
 * from the KLs of child BKUs; in any other mode it uses its own KLs. Equality and hashing depend
 * only on Address.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorBKU3200D.Models
{
    class BKU : IBKU
    {
        public IDeviceTypeInfo Type { get; protected set; }
        public int Number
        {
            get
            {
                // Any mode other than SLAVE uses Address.MainBKU, a slave uses Address.BKU; this
                // value is also the key a parent stores it under in AddBKU.
                return (Mode != BKUMode.SLAVE) ? Address.MainBKU : Address.BKU;
            }
        }

        public byte ExternalOuputCounter { get; set; } = 0;
        public byte ExternalInputCounter { get; set; } = 0;

        public BKUMode Mode { get; protected set; }
        public DeviceAddress Address { get; protected set; }
        protected SortedDictionary<int, IKL> kls = new SortedDictionary<int, IKL>();
        public IEnumerable<IKL> KLs => kls.Values;
        protected SortedDictionary<int, IBKU> bkus = new SortedDictionary<int, IBKU>();
        public IEnumerable<IBKU> BKUs => bkus.Values;
        public IEnumerable<ISensor> Sensors
        {
            get
            {
                // A master's own KLs are not consulted here, only the KLs of its child BKUs.
                return (Mode == BKUMode.MASTER)?BKUs.SelectMany(b => b.KLs.SelectMany(k => k.Sensors)):KLs.SelectMany(k => k.Sensors);
            }
        }
        public string Description { get; set; } = string.Empty;
        public int CountBKU { get => bkus.Count; }
        public int CountKL { get => kls.Count; }

        public BKU(DeviceAddress address, BKUMode mode, IDeviceTypeInfo type)
        {
            Address = address;
            Type = type;
            Mode = mode;
        }
        public void AddBKU(IBKU bku)
        {
            // Dictionary.Add throws ArgumentException if a unit with the same Number is already
            // present; AddKL behaves the same way.
            bkus.Add(bku.Number, bku);
        }
        public void AddKL(IKL kl)
        {
            kls.Add(kl.Number, kl);
        }
        public bool RemoveKL(int number)
        {
            return kls.Remove(number);
        }
        public bool RemoveBKU(int number)
        {
            return bkus.Remove(number);
        }
        public bool ContainsBKU(int number)
        {
            return bkus.ContainsKey(number);
        }
        public bool ContainsKL(int number)
        {
            return kls.ContainsKey(number);
        }
        public IKL GetKL(int number)
        {
            // The indexer throws KeyNotFoundException for an absent number, so callers check
            // ContainsKL or ContainsBKU first.
            return kls[number];
        }
        public IBKU GetBKU(int number)
        {
            return bkus[number];
        }

        public override string ToString()
        {
            return $"{Type.Name} {Address} ({(Mode.ToString().ToLower())}) {Description}";
        }
        public override bool Equals(object obj)
        {
            // Mode, Type, Description and children play no part, which matches GetHashCode using
            // Address alone.
            return (obj is IBKU bku && bku.Address == Address);
        }
        public override int GetHashCode()
        {
            return Address.GetHashCode();
        }
    }
}
