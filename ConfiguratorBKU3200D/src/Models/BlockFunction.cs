/*
 * Holds an on/off flag and raises a change notification on every assignment, even an unchanged
 * one.
 */
namespace ConfiguratorBKU3200D.Models
{
    class BlockFunction : NotifyPropertyChanged
    {
        protected bool isEnabled = false;
        public bool IsEnabled
        {
            get => isEnabled; 
            set
            {
                isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }
    }
}
