/*
 * Tests how ConfiguratioinConverter splits data into packets. A 150-area table must come out as
 * segments that each fit 244 bytes and join back into the original data. An oversized zone
 * description must fail quickly with an IOException.
 */
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class ConfigurationPacketTests
    {
        [Fact]
        public void AreasTableIsSplitIntoPacketsTheUnitCanRead()
        {
            // Gives 150 areas with start counts cycling through 1..5, which is 300 data bytes, too
            // many for a single packet.
            var areas = Enumerable.Range(1, 150).Select(i => new Area(i, i % 5 + 1)).ToArray();

            var packets = ConfiguratioinConverter.ConvertAreas(areas);

            // Here each packet holds one segment, "FF FF length table data"; only the first one
            // resets the table.
            var tables = new List<byte>();
            var data = new List<byte>();
            foreach (var packet in packets)
            {
                Assert.True(packet.Length * 2 <= 244);
                var bytes = packet.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
                Assert.Equal(new byte[] { 255, 255 }, bytes.Take(2));
                tables.Add(bytes[3]);
                data.AddRange(bytes.Skip(4).Take(bytes[2]));
            }
            // Two segments of table 9 are expected, and only the first carries the 0x80 reset
            // flag.
            Assert.Equal(new byte[] { 9 | 0x80, 9 }, tables);
            Assert.Equal(areas.SelectMany(a => new[] { (byte)a.Number, (byte)a.NumberStarts }), data);
        }

        [Fact]
        public async Task ADescriptionLongerThanAPacketIsRefused()
        {
            // Descriptions are never split, so one that cannot fit a packet has nowhere to go.
            var zone = new Zone(1, 1, 30, 0) { Description = new string('а', 250) };
            var job = Task.Run(() => ConfiguratioinConverter.ConvertZoneDescriptions(new[] { zone }));

            // The job must finish within five seconds, so a packing loop that never ends fails the
            // test instead of hanging it.
            Assert.Same(job, await Task.WhenAny(job, Task.Delay(5000)));
            await Assert.ThrowsAsync<IOException>(() => job);
        }
    }
}
