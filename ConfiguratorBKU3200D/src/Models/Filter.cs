/*
 * Decides whether a SystemEvent passes a set of optional criteria: event ids, zone numbers, user
 * numbers, device addresses, a creation time range and an arrival time range. Each criterion has
 * an on/off flag, and CheckEvent applies only the enabled ones, all of which must pass. Changing a
 * flag always raises FilterChanged. Adding or removing a value, or moving a range bound, raises it
 * only when that criterion is on and something actually changed. Subscribers are thus told when
 * results may differ.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorBKU3200D.Models
{
    internal class Filter
    {
        public delegate void FilterChangedHandler();
        public event FilterChangedHandler FilterChanged;

        /// <summary>
        /// Backing sets for the value criteria. HashSet keeps each value once, so adding a value
        /// twice is reported as no change.
        /// </summary>
        private HashSet<int> _idEvents { get; set; } = new HashSet<int>();
        private HashSet<int> _zoneNumbers { get; set; } = new HashSet<int>();
        private HashSet<int> _userNumbers { get; set; } = new HashSet<int>();
        private HashSet<DeviceAddress> _deviceAddresses { get; set; } = new HashSet<DeviceAddress>();

        /// <summary>
        /// Both ends of each range start at the same moment. An enabled range with equal ends
        /// matches nothing, because both comparisons in CheckEvent are strict.
        /// </summary>
        public Filter()
        {
            ArrivalStartDateTime = DateTime.Now;
            ArrivalEndDateTime = DateTime.Now;
            CreateStartDateTime = DateTime.Now;
            CreateEndDateTime = DateTime.Now;
        }

        private bool _filterIdEvent;
        /// <summary>
        /// The flag setter raises FilterChanged on every assignment, even when the value is
        /// unchanged.
        /// </summary>
        public bool FilterIdEvent
        {
            get => _filterIdEvent;
            set
            {
                _filterIdEvent = value;
                FilterChanged?.Invoke();
            }
        }
        public IEnumerable<int> IdEvents { get => _idEvents; }
        /// <summary>
        /// HashSet.Add returns false for a value already present, which suppresses the
        /// notification. The same pattern is used by every Add and Remove method below.
        /// </summary>
        public void AddIdEvent(int id)
        {
            if (_idEvents.Add(id))
            {
                if (FilterIdEvent)
                {
                    FilterChanged?.Invoke();
                }
            }
        }
        public void RemoveIdEvent(int id)
        {
            if (_idEvents.Remove(id))
            {
                if (FilterIdEvent)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private bool _filterZoneNumber;
        public bool FilterZoneNumber
        {
            get => _filterZoneNumber;
            set
            {
                _filterZoneNumber = value;
                FilterChanged?.Invoke();
            }
        }
        public IEnumerable<int> ZoneNumbers { get => _zoneNumbers; }
        public void AddZoneNumber(int zoneNumber)
        {
            if (_zoneNumbers.Add(zoneNumber))
            {
                if (FilterZoneNumber)
                {
                    FilterChanged?.Invoke();
                }
            }
        }
        public void RemoveZoneNumber(int zoneNumber)
        {
            if (_zoneNumbers.Remove(zoneNumber))
            {
                if (FilterZoneNumber)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private bool _filterUserNumber;
        public bool FilterUserNumber
        {
            get => _filterUserNumber;
            set
            {
                _filterUserNumber = value;
                FilterChanged?.Invoke();
            }
        }
        public IEnumerable<int> UserNumbers { get => _userNumbers; }
        public void AddUserNumber(int userNumber)
        {
            if (_userNumbers.Add(userNumber))
            {
                if (FilterUserNumber)
                {
                    FilterChanged?.Invoke();
                }
            }
        }
        public void RemoveUserNumber(int userNumber)
        {
            if (_userNumbers.Remove(userNumber))
            {
                if (FilterUserNumber)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private bool _filterDeviceAddress;
        public bool FilterDeviceAddress
        {
            get => _filterDeviceAddress;
            set
            {
                _filterDeviceAddress = value;
                FilterChanged?.Invoke();
            }
        }
        public IEnumerable<DeviceAddress> DeviceAddresses { get => _deviceAddresses; }
        public void AddDeviceAddress(DeviceAddress address)
        {
            if (_deviceAddresses.Add(address))
            {
                if (FilterDeviceAddress)
                {
                    FilterChanged?.Invoke();
                }
            }
        }
        public void RemoveDeviceAddress(DeviceAddress address)
        {
            if (_deviceAddresses.Remove(address))
            {
                if (FilterDeviceAddress)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private bool _filterCreateDateTime;
        public bool FilterCreateDateTime
        {
            get => _filterCreateDateTime;
            set
            {
                _filterCreateDateTime = value;
                FilterChanged?.Invoke();
            }
        }

        /// <summary>
        /// Range bounds notify only while their date filter is on, since otherwise they cannot
        /// change any result.
        /// </summary>
        private DateTime _createStartDateTime;
        public DateTime CreateStartDateTime
        {
            get => _createStartDateTime;
            set
            {
                _createStartDateTime = value;
                if (FilterCreateDateTime)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private DateTime _createEndDateTime;
        public DateTime CreateEndDateTime
        {
            get => _createEndDateTime;
            set
            {
                _createEndDateTime = value;
                if (FilterCreateDateTime)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private bool _filterArrivalDateTime;
        public bool FilterArrivalDateTime
        {
            get => _filterArrivalDateTime;
            set
            {
                _filterArrivalDateTime = value;
                FilterChanged?.Invoke();
            }
        }

        private DateTime _arrivalStartDateTime;
        public DateTime ArrivalStartDateTime
        {
            get => _arrivalStartDateTime;
            set
            {
                _arrivalStartDateTime = value;
                if (FilterArrivalDateTime)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        private DateTime _arrivalEndDateTime;
        public DateTime ArrivalEndDateTime
        {
            get => _arrivalEndDateTime;
            set
            {
                _arrivalEndDateTime = value;
                if (FilterArrivalDateTime)
                {
                    FilterChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Checks run in a fixed order and return false at the first enabled criterion that fails.
        /// An event that survives every enabled check is accepted, so with all flags off every
        /// event passes.
        /// </summary>
        public bool CheckEvent(SystemEvent e)
        {
            // With the flag on and an empty id set, no event can pass.
            if (FilterIdEvent && !IdEvents.Contains(e.Id))
            {
                return false;
            }
            if (FilterZoneNumber && !ZoneNumbers.Contains(e.Zone))
            {
                return false;
            }
            if (FilterUserNumber && !UserNumbers.Contains(e.User))
            {
                return false;
            }
            if (FilterDeviceAddress && !DeviceAddresses.Contains(e.Address))
            {
                return false;
            }
            // The creation time must lie strictly between the two bounds. With bounds 10:00 and
            // 12:00, an event created at 11:00 passes, but one at exactly 10:00 or 12:00 does not.
            if (FilterCreateDateTime)
            {
                bool checkCreateDateTimeLow = false;
                if (CreateStartDateTime != null)
                {
                    // An event without a creation time fails whenever this range is enabled.
                    checkCreateDateTimeLow = e.CreationDateTime != null && e.CreationDateTime > CreateStartDateTime;
                }
                bool checkCreateDateTimeHigh = false;
                if (CreateEndDateTime != null)
                {
                    checkCreateDateTimeHigh = e.CreationDateTime != null && e.CreationDateTime < CreateEndDateTime;
                }
                if (!checkCreateDateTimeLow || !checkCreateDateTimeHigh)
                {
                    return false;
                }
            }
            // Same strict-between rule as the creation range, applied to the arrival time; a
            // missing arrival time also fails.
            if (FilterArrivalDateTime)
            {
                bool checkArrivalDateTimeLow = false;
                if (ArrivalStartDateTime != null)
                {
                    checkArrivalDateTimeLow = e.ArrivalDateTime != null && e.ArrivalDateTime > ArrivalStartDateTime;
                }
                bool checkArrivalDateTimeHigh = false;
                if (ArrivalEndDateTime != null)
                {
                    checkArrivalDateTimeHigh = e.ArrivalDateTime != null && e.ArrivalDateTime < ArrivalEndDateTime;
                }
                if (!checkArrivalDateTimeLow || !checkArrivalDateTimeHigh)
                {
                    return false;
                }

            }
            return true;
        }
    }
}
