namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Inclusive ID range. Example: From=1, To=10 gives Count=10. When From is 0, Count equals To,
    /// so 0..10 also gives 10.
    /// </summary>
    class Range
    {
        public int From { get; protected set; }
        public int To { get; protected set; }
        public int Count { get; protected set; }

        public Range(int from, int to)
        {
            From = from;
            To = to;
            Count = To - From;

            if(Count != To)
            {
                Count += 1;
            }
        }
    }
}
