/*
 * Builds the choice lists for the event filter window from the events that arrive and turns each
 * tick or untick into a change of the shared Filter. Each HashSet remembers which values already
 * have an item, and the matching ObservableCollection holds one SelectionItem per distinct value
 * for binding. Every item's PropertyChanged is wired to a handler that adds its value to the
 * Filter or removes it, depending on IsSelected.
 */
using ConfiguratorBKU3200D.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ConfiguratorBKU3200D.ViewModels
{
    class EventFilterViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// The same Filter instance the owning view model uses to filter its event view, so
        /// selections here take effect there.
        /// </summary>
        public Filter Filter { get; protected set; }

        /// <summary>
        /// These sets only deduplicate, and they must stay in step with the collections below,
        /// which Clear does by emptying both.
        /// </summary>
        HashSet<int> idEvents = new HashSet<int>();
        HashSet<int> zoneNumbers = new HashSet<int>();
        HashSet<int> userNumbers = new HashSet<int>();
        HashSet<DeviceAddress> deviceAddresses = new HashSet<DeviceAddress>();

        public ObservableCollection<SelectionItem<int>> IdEvents { get; } = new ObservableCollection<SelectionItem<int>>();
        public ObservableCollection<SelectionItem<int>> ZoneNumbers { get; } = new ObservableCollection<SelectionItem<int>>();
        public ObservableCollection<SelectionItem<int>> UserNumbers { get; } = new ObservableCollection<SelectionItem<int>>();
        public ObservableCollection<SelectionItem<DeviceAddress>> Addresses { get; } = new ObservableCollection<SelectionItem<DeviceAddress>>();

        public EventFilterViewModel(Filter filter)
        {
            this.Filter = filter;
        }

        /// <summary>
        /// Handlers are detached before the items are dropped, so stale items can no longer change
        /// the Filter. The Filter itself is left as it is, so values selected before the reset stay
        /// in it.
        /// </summary>
        public void Clear()
        {
            foreach (var item in IdEvents)
                item.PropertyChanged -= IdEventSelectionItem_PropertyChanged;

            foreach (var item in ZoneNumbers)
                item.PropertyChanged -= ZoneNumberSelectionItem_PropertyChanged;

            foreach (var item in UserNumbers)
                item.PropertyChanged -= UserNumberSelectionItem_PropertyChanged;

            foreach (var item in Addresses)
                item.PropertyChanged -= DeviceAddressSelectionItem_PropertyChanged;

            deviceAddresses.Clear();
            userNumbers.Clear();
            zoneNumbers.Clear();
            idEvents.Clear();

            IdEvents.Clear();
            ZoneNumbers.Clear();
            UserNumbers.Clear();
            Addresses.Clear();
        }

        /// <summary>
        /// HashSet.Add returns false for a value already seen, so each value gets exactly one item.
        /// For example, events with zones 3, 3 and 5 give two zone items.
        /// </summary>
        public void AddInfoAboutEvent(SystemEvent e)
        {
            if (idEvents.Add(e.Id))
            {
                var idEventItem = new SelectionItem<int>() { Value = e.Id };
                idEventItem.PropertyChanged += IdEventSelectionItem_PropertyChanged;
                IdEvents.Add(idEventItem);
            }

            if (zoneNumbers.Add(e.Zone))
            {
                var zoneItem = new SelectionItem<int>() { Value = e.Zone };
                zoneItem.PropertyChanged += ZoneNumberSelectionItem_PropertyChanged;
                ZoneNumbers.Add(zoneItem);
            }

            if (userNumbers.Add(e.User))
            {
                var userItem = new SelectionItem<int>() { Value = e.User };
                userItem.PropertyChanged += UserNumberSelectionItem_PropertyChanged;
                UserNumbers.Add(userItem);
            }

            if (deviceAddresses.Add(e.Address))
            {
                var addressItem = new SelectionItem<DeviceAddress>() { Value = e.Address };
                addressItem.PropertyChanged += DeviceAddressSelectionItem_PropertyChanged;
                Addresses.Add(addressItem);
            }
        }

        /// <summary>
        /// Reacts to any property change of the item, not only IsSelected, and reapplies its
        /// current state to the Filter.
        /// </summary>
        private void DeviceAddressSelectionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as SelectionItem<DeviceAddress>;
            
            if (item.IsSelected)
                Filter.AddDeviceAddress(item.Value);
            else
                Filter.RemoveDeviceAddress(item.Value);
        }

        /// <summary>
        /// Same pattern as the address handler, applied to user numbers.
        /// </summary>
        private void UserNumberSelectionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as SelectionItem<int>;

            if (item.IsSelected)
                Filter.AddUserNumber(item.Value);
            else
                Filter.RemoveUserNumber(item.Value);
        }

        /// <summary>
        /// Same pattern, applied to zone numbers.
        /// </summary>
        private void ZoneNumberSelectionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as SelectionItem<int>;

            if (item.IsSelected)
                Filter.AddZoneNumber(item.Value);
            else
                Filter.RemoveZoneNumber(item.Value);
        }

        /// <summary>
        /// Same pattern, applied to event ids.
        /// </summary>
        private void IdEventSelectionItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var item = sender as SelectionItem<int>;

            if (item.IsSelected)
                Filter.AddIdEvent(item.Value);
            else
                Filter.RemoveIdEvent(item.Value);
        }
    }
}
