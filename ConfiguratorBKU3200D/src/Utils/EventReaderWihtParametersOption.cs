/*
 * Holds the settings for a read with parameters: connection, progress sink, timing, register
 * layout and token, as in EventReaderAllOption, plus SlaveAddress and ErrorMes.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.Threading;

namespace ConfiguratorBKU3200D.Utils
{
    class EventReaderWihtParametersOption
    {
        public IModbus Modbus { get; set; }
        public IProgress<SystemEvent> Progress { get; set; }
        public int Delay { get; set; } = 2_000;
        public int SizeEvent { get; set; } = 16;
        public int ErrorCode { get; set; } = 0xFFFA;
        public int ErrorMes { get; set; }
        public ushort MaxEventOneTime { get; set; } = 7;
        public ushort ReadCountEventAddress { get; set; } = 0x01;
        public ushort ReadEventAddress { get; set; } = 0x04;
        /// <summary>
        /// The view model fills this from BKUSlaveNumber, which it keeps within 1 to 20.
        /// </summary>
        public byte SlaveAddress { get; set; } = 0x01;
        public byte DeviceAddress { get; set; } = 0x01;
        public CancellationToken Token { get; set; } = CancellationToken.None;

        /// <summary>
        /// Throws when no connection is set or it is closed.
        /// </summary>
        public void Validate()
        {
            if (Modbus == null || !Modbus.IsOpen)
                throw new Exception("Нет подключения");
        }
    }
}
