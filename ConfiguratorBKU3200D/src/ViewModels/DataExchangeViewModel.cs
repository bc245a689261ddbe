/*
 * Collects DataExchangeUnit records into a list that views can read but not change.
 * AddExchangeUnit can be called from any thread: it queues the time-stamp and the add onto the UI
 * dispatcher captured at construction. Clear empties the list directly on the calling thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.ViewModels
{
    internal class DataExchangeViewModel :
        NotifyPropertyChanged
    {
        private Dispatcher dispatcher;

        public ReadOnlyObservableCollection<DataExchangeUnit> Data { get; protected set; }

        public ICommand ClearCommand { get; protected set; }

        private ObservableCollection<DataExchangeUnit> data = new ObservableCollection<DataExchangeUnit>();

        public DataExchangeViewModel()
        {
            // The dispatcher is taken once here, so Application.Current must exist when this view
            // model is created.
            dispatcher = Application.Current.Dispatcher;

            Data = new ReadOnlyObservableCollection<DataExchangeUnit>(data);

            ClearCommand = new RelayCommand(o => Clear());
        }

        public void AddExchangeUnit(DataExchangeUnit unit)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(delegate
            {
                // The time recorded is when the dispatcher runs the queued work, not when
                // AddExchangeUnit was called.
                unit.Time = DateTime.Now;
                data.Add(unit);
            }));
        }

        public void Clear()
        {
            // Not routed through the dispatcher; when called through ClearCommand it runs on the
            // UI thread.
            data.Clear();
        }
    }
}
