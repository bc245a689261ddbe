using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    /// <summary>
    /// Control unit: a master holds slave units, a single or slave unit holds lines.
    /// </summary>
    interface IBKU : IDevice
    {
        BKUMode Mode { get; }
        IEnumerable<IKL> KLs { get; }
        IEnumerable<IBKU> BKUs { get; }
        IEnumerable<ISensor> Sensors { get; }
        int CountBKU { get; }
    }
}
