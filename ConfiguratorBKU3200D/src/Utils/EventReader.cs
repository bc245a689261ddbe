/*
 * Polls a device over Modbus for system events on a background task and reports each parsed event
 * through the caller's progress object. EventReaderOption carries the connection, register
 * addresses, sizes, timing and token. ReadAsync validates it on the calling thread, then runs
 * Read, which loops until cancelled: read the pending count, read that many fixed-size records in
 * one request, then parse and report each. A zero count is reported as null; failed reads, the
 * error value and parse failures are absorbed so polling continues.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ConfiguratorBKU3200D.Utils
{
    class EventReaderOption
    {
        public IModbus Modbus { get; set; }
        /// <summary>
        /// Pause in milliseconds after an idle, failed or disconnected poll; a successful batch is
        /// followed by the next poll at once.
        /// </summary>
        public int Delay { get; set; } = 2000;
        /// <summary>
        /// Registers per event: 16 registers give SystemEvent.Parse 32 bytes.
        /// </summary>
        public int SizeEvent { get; set; } = 16;
        public int ErrorCode { get; set; } = 0xFFFA;
        public ushort MaxEventOneTime { get; set; } = 7;
        public ushort ReadCountEventAddress { get; set; } = 1;
        public ushort ReadEventAddress { get; set; } = 4;
        public byte DeviceAddress { get; set; } = 1;
        public IProgress<SystemEvent> Progress { get; set; }
        public CancellationToken Token { get; set; } = CancellationToken.None;

        public void Validate()
        {
            if (Modbus == null || !Modbus.IsOpen)
            {
                throw new Exception("Нет подключения");
            }
        }
    }

    class EventReader 
    {
        public Task ReadAsync(EventReaderOption option)
        {
            // Throws on the caller's thread, before any task starts, when there is no open
            // connection.
            option.Validate();

            return Task.Run(() => Read(option));
        }
        
        protected void Read(EventReaderOption option)
        {
            // Cancellation is checked only here, so stopping can take up to one Delay.
            while (!option.Token.IsCancellationRequested)
            {
                try
                {
                    //Проврека подключения
                    if (!option.Modbus.IsOpen)
                    {
                        Thread.Sleep(option.Delay);
                        continue;
                    }
                    //Чтение количеств событий в записи системных событий
                    ushort count = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadCountEventAddress, 1)?[0] ?? 0;

                    // A zero count reports null so the listener sees an empty log; the error value
                    // only waits.
                    if (count == 0 || count == option.ErrorCode)
                    {
                        if (count == 0)
                        {
                            option.Progress?.Report(null);
                        }
                        Thread.Sleep(option.Delay);
                        continue;
                    }

                    if (count > option.MaxEventOneTime)
                    {
                        count = option.MaxEventOneTime;
                    }

                    ushort[] regs = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadEventAddress, (ushort)(count * option.SizeEvent));

                    if (regs == null)
                    {
                        Thread.Sleep(option.Delay);
                        continue;
                    }
                                      
                    for (int i = 0; i < count; i++)
                    {
                        try
                        {
                            // Each register becomes two bytes, reversed so that on a little-endian
                            // host the high byte comes first.
                            SystemEvent evnt = SystemEvent.Parse(regs.Skip(i * option.SizeEvent).Take(option.SizeEvent).SelectMany(x=> BitConverter.GetBytes(x).Reverse()).ToArray());
                            option.Progress?.Report(evnt);                          
                        }
                        catch
                        {

                        }
                    }                                       
                }
                catch 
                {
                    Thread.Sleep(option.Delay);
                }
            }
            
        }
    }
}
