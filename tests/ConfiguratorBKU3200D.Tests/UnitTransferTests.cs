/*
 * Runs the firmware loader and the XML file reader against RegisterMemory and checks the register
 * traffic they produce. The firmware tests rebuild the image from the written packets, and count
 * attempts when every call fails. In the XML tests AfterCall plays the unit answering each packet
 * request at register 417 with a status and a length, and a progress callback that throws stops
 * the read early. SyncProgress calls its handler on the reporting thread, so each report lands
 * before the next step, and an exception thrown by a handler reaches the reader.
 */
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ConfiguratorBKU3200D.Tests
{
    public class UnitTransferTests
    {
        [Fact]
        public void FirmwareLoaderSendsNumberedPacketsThatRebuildTheImage()
        {
            var unit = new RegisterMemory();
            // 481 bytes make payloads of 240, 240 and 1 byte, which gives the three writes of 123,
            // 123 and 4 registers checked below.
            var image = Enumerable.Range(0, 481).Select(i => (byte)(i * 7)).ToArray();

            new FirmwareLoader().Send(new FirmwareLoaderOption { Data = image, LoadAddress = 994, DeviceAddress = 5, Modbus = unit });

            // The unit reads each packet big-endian: number, count, 0, length, then the payload.
            var received = new List<byte>();
            // 123 registers are 246 bytes, a six-byte header plus 240 bytes of payload; the last
            // packet pads its single byte out to a whole register.
            Assert.Equal(new[] { 123, 123, 4 }, unit.Writes.Select(w => w.Data.Length));
            foreach (var (write, number) in unit.Writes.Select((w, i) => (w, i)))
            {
                Assert.Equal((5, 994), (write.Slave, write.Start));
                var bytes = write.Data.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();
                Assert.Equal(new byte[] { 0, (byte)number, 0, 3, 0 }, bytes.Take(5));
                // Only the first bytes[5] payload bytes are kept, which drops the pad byte of the
                // last packet.
                received.AddRange(bytes.Skip(6).Take(bytes[5]));
            }
            Assert.Equal(image, received);
        }

        [Fact]
        public void FirmwareLoaderGivesUpAfterRepeatedFailures()
        {
            // Every call throws after its write has been logged, so Writes counts the attempts.
            var unit = new RegisterMemory { AfterCall = start => throw new IOException("Нет ответа") };
            var reports = new List<ProgressResport>();

            var error = Assert.Throws<IOException>(() => new FirmwareLoader().Send(new FirmwareLoaderOption
            {
                Data = new byte[10], Modbus = unit, Progress = new SyncProgress<ProgressResport>(reports.Add)
            }));

            Assert.Equal("Сбой передачи данных", error.Message);
            // 52 logged writes are the attempts made before the loader gives up, so any change to
            // the retry count shows up here.
            Assert.Equal(52, unit.Writes.Count);
            // Exactly one report reaches progress, and it carries the message of the IOException
            // thrown by the unit.
            Assert.Contains("Нет ответа", Assert.Single(reports).Message);
        }

        [Fact]
        public void XMLreaderRequestsThePacketsInOrderAndReadsEachWhole()
        {
            var unit = UnitWithXMLFile(notReadyPacket: -1);
            var done = new List<double>();
            var lastPacket = new SyncProgress<ProgressResport>(r =>
            {
                done.Add(r.Done);
                // Stops the read at its last packet, before it asks where to save the file.
                if (r.Done == r.Total - 1) throw new OperationCanceledException();
            });

            Assert.Throws<OperationCanceledException>(() => new XMLreader().XMLRead(new XMLreaderOptions { Modbus = unit, Progress = lastPacket }));

            // Packets 0, 1 and 2 are requested in turn by writing their number to register 417.
            Assert.Equal(new ushort[] { 0, 1, 2 }, unit.Writes.Select(w => w.Data[0]));
            Assert.All(unit.Writes, w => Assert.Equal(417, w.Start));
            // The first read at 418 gets the file size. Each request is then followed by a status
            // read at 418 and a data read at 294: 120 registers for 240 bytes, and 10 for the last
            // 20 bytes.
            Assert.Equal(new (ushort, ushort)[] { (418, 5), (418, 5), (294, 120), (418, 5), (294, 120), (418, 5), (294, 10) }, unit.Reads);
            // Done counts the packets finished before each report, and the third report, where
            // Done equals Total - 1, throws.
            Assert.Equal(new double[] { 0, 1, 2 }, done);
        }

        [Fact]
        public void XMLreaderStopsAtAPacketTheUnitHasNotReady()
        {
            var unit = UnitWithXMLFile(notReadyPacket: 1);

            Assert.Throws<IOException>(() => new XMLreader().XMLRead(new XMLreaderOptions { Modbus = unit }));
            // The request for packet 1 is the last write, so the read stops there and never asks
            // for packet 2.
            Assert.Equal(new ushort[] { 0, 1 }, unit.Writes.Select(w => w.Data[0]));
        }

        /// <summary>
        /// 500 bytes are ready: two packets of 240 bytes and one of 20. Each requested packet is
        /// marked ready (status 5) except notReadyPacket, which lacks the "packet ready" bit.
        /// </summary>
        static RegisterMemory UnitWithXMLFile(int notReadyPacket)
        {
            var unit = new RegisterMemory();
            // The file size of 500 goes to 419, and 420 starts at 4, a status without the ready
            // bit, until a packet is requested.
            new ushort[] { 0, 500, 4 }.CopyTo(unit.Registers, 418);
            unit.AfterCall = start =>
            {
                if (start == 417)
                {
                    // Register 417 already holds the requested number when AfterCall runs, because
                    // RegisterMemory stores a write before calling the hook.
                    unit.Registers[420] = (ushort)(unit.Registers[417] == notReadyPacket ? 4 : 5);
                    // Packets 0 and 1 report 240 bytes and packet 2 reports 20, which adds up to
                    // 500.
                    unit.Registers[422] = (ushort)(unit.Registers[417] < 2 ? 240 : 20);
                }
            };
            return unit;
        }

        class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> report;

            public SyncProgress(Action<T> report) => this.report = report;

            public void Report(T value) => report(value);
        }
    }
}
