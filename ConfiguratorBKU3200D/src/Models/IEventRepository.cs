/*
 * Read-only catalog of system event descriptions keyed by int id, with Contains to check before
 * lookup.
 */
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.Models {
    interface IEventRepository
    {
        IEnumerable<SystemEventDescription> EventDescriptions { get; }

        SystemEventDescription GetEventDescription(int id);
        bool Contains(int id);
    }
}
