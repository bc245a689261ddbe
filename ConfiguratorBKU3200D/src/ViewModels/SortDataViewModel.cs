/*
 * Lets the user reorder items one step at a time. The constructor copies the input into its own
 * collection, and the commands receive an item as their parameter and move it up or down by one
 * position. Callers read the final order from Items.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    class SortDataViewModel<T>: NotifyPropertyChanged
    {
        public ObservableCollection<T> Items { get; protected set; }
        public ICommand StepUpCommand { get; protected set; }
        public ICommand StepDownCommand { get; protected set; }

        public string Title { get; protected set; }

        public SortDataViewModel(string title, IEnumerable<T> items)
        {
            Title = title;
            // Items is a copy, so the caller's sequence is never reordered.
            Items = new ObservableCollection<T>(items);
            StepUpCommand = new RelayCommand(o => StepUp((T)o));
            StepDownCommand = new RelayCommand(o => StepDown((T)o));

        }

        public void StepUp(T item)
        {
            Int32 idx = Items.IndexOf(item);

            // The first item, or an item not in the list (index -1), is left where it is. IndexOf
            // finds the first equal element, so with duplicates that element moves.
            if(idx>0)
            {
                Items.Move(idx, idx - 1);
            }
        }

        public void StepDown(T item)
        {
            Int32 idx = Items.IndexOf(item);

            // The last item, or an item not in the list, stays put. In a list of 3, only indexes 0
            // and 1 can move down.
            if (idx >= 0 && idx<Items.Count-1)
            {
                Items.Move(idx, idx + 1);
            }
        }
    }
}
