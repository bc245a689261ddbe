/*
 * Checks that the event filter view model lists each distinct event address only once, and that
 * ticking an address makes the shared Filter pass only events from that address once address
 * filtering is on.
 */
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.ViewModels;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class ViewModelTests
    {
        [Fact]
        public void TickingAnEventAddressFiltersTheEvents()
        {
            var filter = new Filter();
            var viewModel = new EventFilterViewModel(filter);
            viewModel.AddInfoAboutEvent(new SystemEvent { Id = 1, Address = new DeviceAddress(0, 1, 2, 3) });
            viewModel.AddInfoAboutEvent(new SystemEvent { Id = 1, Address = new DeviceAddress(0, 1, 2, 3) });
            viewModel.AddInfoAboutEvent(new SystemEvent { Id = 2, Address = new DeviceAddress(0, 1, 2, 4) });

            // Two of the three events share an address, so there are only two entries.
            Assert.Equal(2, viewModel.Addresses.Count);
            viewModel.Addresses[0].IsSelected = true;
            filter.FilterDeviceAddress = true;

            Assert.True(filter.CheckEvent(new SystemEvent { Address = new DeviceAddress(0, 1, 2, 3) }));
            Assert.False(filter.CheckEvent(new SystemEvent { Address = new DeviceAddress(0, 1, 2, 4) }));
        }
    }
}
