/*
 * Holds a title, a question, candidate items and the chosen item for a selection prompt. Its
 * auto-properties raise no change notifications.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Models;
using System.Collections.Generic;

namespace ConfiguratorBKU3200D.ViewModels
{
    class SelectionItemViewModel<T>:NotifyPropertyChanged
    {
        public string Title { get; set; }
        public string Question { get; set; }
        public IEnumerable<T> Items { get; set; }
        public T SelectedItem { get; set; }
    }
}
