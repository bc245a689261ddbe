/*
 * Pins down how DeviceAddress behaves as a value and how sensors, zones and deluge veils keep
 * their links. The DeviceAddress tests cover text round trips in the four-part and three-part
 * forms, equality and hashing, ordering, parent addresses and subtree filtering. The link tests
 * check that adding and removing report whether anything changed, that duplicates are ignored, and
 * that linked sensors come back sorted by address.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class ModelTests
    {
        [Fact]
        public void DeviceAddressTextRoundTrips()
        {
            var address = new DeviceAddress(1, 2, 3, 255);

            Assert.Equal(address, DeviceAddress.FromString(address.ToString()));
            // With the flag set to false the four-part text is still accepted, so both parsing
            // modes read what ToString writes.
            Assert.Equal(address, DeviceAddress.FromString(address.ToString(), false));
            // The older files write BKU.KL.Sensor; the loaders map main BKU 0 to 1.
            Assert.Equal(new DeviceAddress(0, 2, 3, 4), DeviceAddress.FromString("2.3.4", false));
            // Without the flag a three-part string is rejected.
            Assert.Throws<FormatException>(() => DeviceAddress.FromString("2.3.4"));
            // ThrowsAny also passes if a type derived from FormatException is thrown for the
            // comma.
            Assert.ThrowsAny<FormatException>(() => DeviceAddress.FromString("1.2,3.4"));
        }

        [Fact]
        public void DeviceAddressesCompareByValue()
        {
            DeviceAddress none = null;

            Assert.True(new DeviceAddress(1, 2, 3, 4) == new DeviceAddress(1, 2, 3, 4));
            Assert.False(new DeviceAddress(1, 2, 3, 4) != new DeviceAddress(1, 2, 3, 4));
            // A null operand compares unequal to any address and equal to null, so both operators
            // must handle null without throwing.
            Assert.True(new DeviceAddress(1, 2, 3, 4) != none);
            Assert.True(none == null);
            // Two equal addresses collapse into one set entry, which needs GetHashCode to agree
            // with Equals.
            Assert.Single(new HashSet<DeviceAddress> { new DeviceAddress(1, 0, 2, 0), new DeviceAddress(1, 0, 2, 0) });
        }

        [Fact]
        public void DeviceAddressesOrderByMainBKUThenBKUThenKLThenSensor()
        {
            var addresses = new[]
            {
                new DeviceAddress(2, 0, 0, 0),
                new DeviceAddress(1, 1, 2, 1),
                new DeviceAddress(1, 2, 0, 0),
                new DeviceAddress(1, 1, 1, 9),
                new DeviceAddress(1, 0, 0, 0),
            };

            Assert.Equal(new[] { "1.0.0.0", "1.1.1.9", "1.1.2.1", "1.2.0.0", "2.0.0.0" },
                new SortedSet<DeviceAddress>(addresses).Select(i => i.ToString()));
            // Any address sorts after null.
            Assert.True(new DeviceAddress(1, 0, 0, 0).CompareTo(null) > 0);
        }

        [Fact]
        public void DeviceAddressGivesItsParents()
        {
            var address = new DeviceAddress(3, 7, 2, 15);

            // Each parent address keeps the leading parts and sets the rest to zero.
            Assert.Equal(new DeviceAddress(3, 0, 0, 0), address.MainBKUA);
            Assert.Equal(new DeviceAddress(3, 7, 0, 0), address.BKUA);
            Assert.Equal(new DeviceAddress(3, 7, 2, 0), address.KLA);
        }

        [Fact]
        public void DeviceAddressFilterTakesInItsSubtree()
        {
            var filter = new DeviceAddress(3, 7, 0, 0);

            Assert.True(filter.InRange(new DeviceAddress(3, 7, 2, 15)));
            Assert.True(filter.InRange(new DeviceAddress(3, 7, 0, 0)));
            Assert.False(filter.InRange(new DeviceAddress(3, 6, 2, 15)));
            Assert.False(filter.InRange(new DeviceAddress(4, 7, 2, 15)));
            Assert.True(new DeviceAddress(0, 0, 0, 5).InRange(new DeviceAddress(1, 2, 3, 5)));
        }

        [Fact]
        public void SensorLinksReportWhetherTheyChanged()
        {
            var master = new Sensor(null, new DeviceAddress(1, 0, 1, 1), null);
            var slave = new Sensor(null, new DeviceAddress(1, 0, 1, 2), null);
            var zone = new Zone(1, 2, 30, 0);

            // AddSlaveSensor and RemoveSlaveSensor return true only when the link set changed, so
            // repeating the same call returns false.
            Assert.True(master.AddSlaveSensor(slave));
            Assert.False(master.AddSlaveSensor(slave));
            Assert.True(master.ContainsSlaveSensor(slave));
            Assert.True(master.RemoveSlaveSensor(slave));
            Assert.False(master.RemoveSlaveSensor(slave));
            Assert.True(master.AddSlaveZone(zone));
            Assert.False(master.AddSlaveZone(zone));
            // The repeated zone add left a single zone.
            Assert.Equal(1, master.CountSlaveZones);
        }

        [Fact]
        public void ZoneIgnoresRemovingASensorItDoesNotHold()
        {
            var zone = new Zone(1, 1, 30, 0);
            var sensor = new Sensor(null, new DeviceAddress(1, 0, 1, 1), null);

            // Removing a sensor the zone does not hold must not throw, and adding the same sensor
            // twice keeps one entry.
            zone.RemoveSensor(sensor);
            zone.AddSensor(sensor);
            zone.AddSensor(sensor);

            Assert.Equal(new ISensor[] { sensor }, zone.Sensors);
            zone.RemoveSensor(sensor);
            zone.RemoveSensor(sensor);
            Assert.Equal(0, zone.CountSensors);
        }

        [Fact]
        public void LinksKeepAddressOrder()
        {
            var delugeVeil = new DelugeVeil(1);
            // The sensors are added as 5, 1, 3, and SlaveSensors must return them sorted by
            // address.
            foreach (var number in new[] { 5, 1, 3 })
            {
                delugeVeil.AddSlaveSensor(new Sensor(null, new DeviceAddress(1, 0, 1, number), null));
            }

            Assert.Equal(new[] { 1, 3, 5 }, delugeVeil.SlaveSensors.Select(i => i.Number));
        }
    }
}
