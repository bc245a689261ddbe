/*
 * Polls a Modbus device for stored events on a background thread and reports each parsed
 * SystemEvent through an IProgress until the token is cancelled. Each pass reads an event count,
 * limits it, reads that many fixed-size records in one block and parses them one by one. Whenever
 * a pass has nothing usable, it sleeps Delay milliseconds first.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ConfiguratorBKU3200D.Utils
{
    class EventReaderAllOption
    {
        public IModbus Modbus { get; set; }
        public IProgress<SystemEvent> Progress { get; set; }
        public int Delay { get; set; } = 2_000;
        public int SizeEvent { get; set; } = 16;
        public int ErrorCode { get; set; } = 0xFFFA;
        public ushort MaxEventOneTime { get; set; } = 7;
        public ushort ReadCountEventAddress { get; set; } = 0x01;
        public ushort ReadEventAddress { get; set; } = 0x04;
        public byte DeviceAddress { get; set; } = 0x01;
        public CancellationToken Token { get; set; } = CancellationToken.None;

        public void Validate()
        {
            if (Modbus == null || !Modbus.IsOpen)
                throw new Exception("Нет подключения");
        }
    }

    class EventReaderAll
    {
        /// <summary>
        /// Validate runs before Task.Run, so a missing or closed connection throws to the caller
        /// directly instead of faulting the returned task.
        /// </summary>
        public Task ReadAsync(EventReaderAllOption option)
        {
            option.Validate();
            return Task.Run(() => Read(option));
        }

        protected void Read(EventReaderAllOption option)
        {
            // Runs once and outside the loop's try, so an exception here ends the task instead of
            // being retried.
            option.Modbus.SafeWriteSingleRegisters(option.DeviceAddress, 3, 5);

            // Cancellation is checked only here, so a pass already under way finishes and may
            // still report events after the token is cancelled.
            while (!option.Token.IsCancellationRequested)
            {
                try
                {
                    if (!option.Modbus.IsOpen)
                    {
                        Thread.Sleep(option.Delay);
                        continue;
                    }

                    // A null reply counts as 0 here, which reports null and stops the whole view
                    // model. A failed read throws instead, and the catch below waits and retries.
                    ushort readCountEvent = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadCountEventAddress, 1)?[0] ?? 0;

                    // The error-code value is skipped without a report and polled again after
                    // Delay.
                    if (readCountEvent == 0 || readCountEvent == option.ErrorCode)
                    {
                        if(readCountEvent == 0)
                            option.Progress?.Report(null);

                        Thread.Sleep(option.Delay);
                        continue;
                    }

                    // With the defaults, a count of 10 is cut to 7, so 7 × 16 = 112 registers are
                    // read in one request.
                    if (readCountEvent > option.MaxEventOneTime)
                        readCountEvent = option.MaxEventOneTime;

                    ushort[] events = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadEventAddress, (ushort)(readCountEvent * option.SizeEvent));

                    if (events == null)
                    {
                        Thread.Sleep(option.Delay);
                        continue;
                    }

                    ushort[] lastEventCount = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadCountEventAddress, 1);

                    if (lastEventCount != null)
                        _ = lastEventCount[0];

                    for (int i = 0; i < readCountEvent; i++)
                    {
                        try
                        {
                            // Event i takes registers i×16 to i×16+15. Each register becomes two
                            // bytes, reversed from BitConverter's order so that on a little-endian
                            // machine the high byte comes first, giving a 32-byte record.
                            var e = SystemEvent.Parse(
                                events
                                .Skip(i * option.SizeEvent)
                                .Take(option.SizeEvent)
                                .SelectMany(x => BitConverter.GetBytes(x).Reverse())
                                .ToArray());

                            option.Progress?.Report(e);
                        }
                        catch
                        {
                            // A record that fails to parse is dropped, and the rest of the block
                            // is still reported.
                            continue;
                        }
                    }
                }
                catch
                {
                    // Any failure in a pass, including a read that throws, waits Delay and then
                    // polls again.
                    Thread.Sleep(option.Delay);
                }
            }
        }
    }
}
