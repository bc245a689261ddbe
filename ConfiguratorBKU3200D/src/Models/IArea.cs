using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    /// <summary>
    /// Area holding zones, started a limited number of times.
    /// </summary>
    interface IArea : ILocation
    {
        int NumberStarts { get; }
        IEnumerable<IZone> Zones { get; }
        int CountZones { get; }
    }
}
