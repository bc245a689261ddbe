namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Allowed and default number of starts of an area.
    /// </summary>
    internal class AreaSetting
    {
        public Range NumberStarts { get; protected set; }
        public int DefaultNumberStarts { get; protected set; }

        public AreaSetting(int minNumberStarts, int maxNumberStarts, int defaultNumberStarts)
        {
            NumberStarts = new Range(minNumberStarts, maxNumberStarts);
            DefaultNumberStarts = defaultNumberStarts;
        }
    }

    /// <summary>
    /// Allowed and default delays of a zone and its limit of deluge veils.
    /// </summary>
    internal class ZoneSetting
    {
        public Range ExtinguishmentDelay { get; protected set; }
        public Range ReductionDelay { get; protected set; }
        public int NumSlaveDelugeVeils { get; protected set; }
        public int DefaultExtinguishmentDelay { get; protected set; }
        public int DefaultReductionDelay { get; protected set; }

        public ZoneSetting(int minExtinguishmentDelay, int maxExtinguishmentDelay, int minReductionDelay, int maxReductionDelay,
            int maxNumberSlaveDelugeVeils, int defaultExtinguishmentDelay, int defaultReductionDelay)
        {
            ExtinguishmentDelay = new Range(minExtinguishmentDelay, maxExtinguishmentDelay);
            ReductionDelay = new Range(minReductionDelay, maxReductionDelay);
            NumSlaveDelugeVeils = maxNumberSlaveDelugeVeils;
            DefaultExtinguishmentDelay = defaultExtinguishmentDelay;
            DefaultReductionDelay = defaultReductionDelay;
        }
    }

    /// <summary>
    /// Limit of sensors that drive one deluge veil.
    /// </summary>
    internal class DelugeVeilSetting
    {
        public int NumberSlaveSensors { get; protected set; }

        public DelugeVeilSetting(int maxNumberSlaveSensors)
        {
            NumberSlaveSensors = maxNumberSlaveSensors;
        }
    }
}
