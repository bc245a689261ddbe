using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Base of view models that show a busy state while they work. OnBusy and OffBusy may be called
    /// from worker threads, and OffBusy also without OnBusy before it.
    /// </summary>
    class BusyViewModel : NotifyPropertyChanged
    {
        public delegate void BusyStateChangedHandler(bool isBusy, string busyContent);
        public event BusyStateChangedHandler BusyStateChanged;

        protected bool isBusy;
        public bool IsBusy => isBusy;

        protected string busyContent = string.Empty;
        public string BusyContent => busyContent;

        protected void OnBusy(string content)
        {
            isBusy = true;
            busyContent = content;
            OnPropertyChanged(nameof(BusyContent));
            OnPropertyChanged(nameof(IsBusy));
            BusyStateChanged?.Invoke(true, content);
        }

        protected void OffBusy()
        {
            isBusy = false;
            OnPropertyChanged(nameof(IsBusy));
            BusyStateChanged?.Invoke(false, busyContent);
        }
    }
}
