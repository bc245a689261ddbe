/*
 * Carries progress as total, done, a percentage and an optional message. The percentage is worked
 * out once in the constructor, so later changes to Total or Done do not update it.
 */
namespace ConfiguratorBKU3200D.Models
{
    internal class ProgressResport
    {
        public double Progress { get; set; }
        public double Total { get; set; }
        public double Done { get; set; }
        public string Message { get; set; } = string.Empty;
        public ProgressResport(double total, double done)
        {
            Total = total;
            Done = done;
            // With double division a zero total would give NaN or infinity, so the guard reports 0
            // instead; total 200 and done 50 give 25.
            if (Total != 0)
            {
                Progress = (Done / Total) * 100;
            }
            else
            {
                Progress = 0;
            }
        }
        public ProgressResport(double total, double done, string message) : this(total, done)
        {
            Message = message;
        }
    }
}
