/*
 * Runs the version reader and both event readers against RegisterMemory and checks what they
 * decode. Each read goes through EndsSoon, so a reader that never finishes fails its test after
 * five seconds instead of hanging the run. The event tests share one fake unit whose AfterCall
 * hook empties the log once the records are read and refills it when the rewind value is written.
 * They also share an EventLog that cancels the read when the reader reports null.
 */
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class UnitReaderTests
    {
        [Fact]
        public async Task VersionReaderDecodesSixBytesLowByteFirst()
        {
            var unit = new RegisterMemory();
            // "V2.1.5", then "4V" past the six bytes that make the version.
            new ushort[] { 0x3256, 0x312E, 0x352E, 0x5634 }.CopyTo(unit.Registers, 423);
            // The reader takes its Modbus from the options object and leaves its result on that
            // same object in Version.
            var option = new RequestBKYVersionOptions { Modbus = unit };

            // Task.Run turns the call into a task that EndsSoon can time.
            Assert.True(await EndsSoon(Task.Run(() => new RequestBKYVersionReader().ReadVersion(option))));
            Assert.Equal("2.1.5", option.Version);
        }

        [Fact]
        public async Task EventReaderDecodesRecordsAndEndsOnEmptyLog()
        {
            // With the count at 2 the records are there on the first poll; once they are read the
            // count drops to 0, and the reader must stop on the empty log.
            var unit = UnitWithTwoEvents(2);
            var log = new EventLog();

            Assert.True(await EndsSoon(new EventReader().ReadAsync(new EventReaderOption
            {
                Modbus = unit, Progress = log, Token = log.Stop.Token, Delay = 1
            })));
            AssertTwoEvents(log.Events);
        }

        [Fact]
        public async Task EventReaderAllRewindsTheLogThenReadsItToTheEnd()
        {
            // The log is read out: only the rewind brings its two records back.
            var unit = UnitWithTwoEvents(0);
            var log = new EventLog();

            Assert.True(await EndsSoon(new EventReaderAll().ReadAsync(new EventReaderAllOption
            {
                Modbus = unit, Progress = log, Token = log.Stop.Token, Delay = 1, DeviceAddress = 3
            })));
            AssertTwoEvents(log.Events);
            // Exactly one write is allowed, the rewind: 5 written to register 3 of slave 3, which
            // is the DeviceAddress given in the options.
            var rewind = Assert.Single(unit.Writes);
            Assert.Equal((3, 3), (rewind.Slave, rewind.Start));
            Assert.Equal(new ushort[] { 5 }, rewind.Data);
        }

        /// <summary>
        /// Two records at 4, 16 registers each, and the count at 1; reading the records empties the
        /// log, and 5 written to 3 rewinds it.
        /// </summary>
        static RegisterMemory UnitWithTwoEvents(ushort count)
        {
            var unit = new RegisterMemory();
            // Register 1 holds the record count the readers poll.
            unit.Registers[1] = count;
            new ushort[]
            {
                0x0E1E, 0x2D08, 0x030F, 0x0E1D, 0x3B08, 0x030F, 0x0223, 0xC800, 0, 0x012C, 0, 0x0742, 0, 0, 0, 0,
                0x0304, 0x0509, 0x0102, 0, 0, 0, 0x0022, 0x0300, 0, 0xFFFF, 0, 0x0001, 0, 0, 0, 0,
            }.CopyTo(unit.Registers, 4);
            // AfterCall runs after each call is served, so the read at 4 still returns the records
            // and only later polls see an empty log.
            unit.AfterCall = start =>
            {
                if (start == 4) unit.Registers[1] = 0;
                // The rewind takes effect only when the value written to register 3 is 5.
                if (start == 3 && unit.Registers[3] == 5) unit.Registers[1] = 2;
            };
            return unit;
        }

        /// <summary>
        /// Returns false if the job is still running after 5000 ms.
        /// </summary>
        static async Task<bool> EndsSoon(Task job) => await Task.WhenAny(job, Task.Delay(5000)) == job;

        static void AssertTwoEvents(List<SystemEvent> events)
        {
            Assert.Equal(2, events.Count);
            Assert.Equal((66, 7, 300), (events[0].Id, events[0].User, events[0].Zone));
            Assert.Equal(new DeviceAddress(0, 17, 3, 200), events[0].Address);
            Assert.Equal(new DateTime(2024, 3, 15, 14, 30, 45), events[0].ArrivalDateTime);
            Assert.Equal(new DateTime(2024, 3, 15, 14, 29, 59), events[0].CreationDateTime);
            // The second record checks the edge values: Zone -1, and no creation time at all.
            Assert.Equal((1, 0, -1), (events[1].Id, events[1].User, events[1].Zone));
            Assert.Equal(new DeviceAddress(0, 1, 2, 3), events[1].Address);
            Assert.Equal(new DateTime(2025, 1, 2, 3, 4, 5), events[1].ArrivalDateTime);
            Assert.Null(events[1].CreationDateTime);
        }

        /// <summary>
        /// Takes the reports in order on the reader's thread; a null one stops the read, as in the
        /// program's event list.
        /// </summary>
        class EventLog : IProgress<SystemEvent>
        {
            public readonly List<SystemEvent> Events = new List<SystemEvent>();
            public readonly CancellationTokenSource Stop = new CancellationTokenSource();

            public void Report(SystemEvent value)
            {
                // Cancelling Stop ends the read through the Token passed in the options.
                if (value == null) Stop.Cancel();
                else Events.Add(value);
            }
        }
    }
}
