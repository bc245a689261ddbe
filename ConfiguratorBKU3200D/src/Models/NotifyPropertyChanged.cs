/*
 * Raises PropertyChanged for a named property so that WPF bindings refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ConfiguratorBKU3200D.Models
{
    /// <summary>
    /// Base of objects that bindings watch.
    /// </summary>
    class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name, and nothing is raised when no one
        /// listens.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
