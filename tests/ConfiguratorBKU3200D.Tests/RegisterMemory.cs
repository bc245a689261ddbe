using ConfiguratorBKU3200D.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfiguratorBKU3200D.Tests
{
    /// <summary>
    /// Test helper: the unit's registers as plain memory behind IModbus. Reads return the stored
    /// values, writes store theirs, and both are logged in order; AfterCall, given the start
    /// address of each call once it is served, lets a test play what the unit changes in reply.
    /// </summary>
    class RegisterMemory : IModbus
    {
        public readonly ushort[] Registers = new ushort[65536];
        public readonly List<(byte Slave, ushort Start, ushort[] Data)> Writes = new List<(byte, ushort, ushort[])>();
        public readonly List<(ushort Start, ushort Count)> Reads = new List<(ushort, ushort)>();
        public Action<ushort> AfterCall;

        public event Utils.Modbus.ConnectionEstablishedHandler Established { add { } remove { } }
        public event Utils.Modbus.ConnectionLostHandler Lost { add { } remove { } }
        public event Utils.Modbus.ExchangeHandler ExchangeEvent { add { } remove { } }

        public bool IsOpen => true;
        public string PortName => "COM1";

        public ushort[] SafeReadHoldingRegister(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            Reads.Add((startAddress, numberOfPoints));
            var data = Registers.Skip(startAddress).Take(numberOfPoints).ToArray();
            AfterCall?.Invoke(startAddress);
            return data;
        }

        public void SafeWriteMutipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            Writes.Add((slaveAddress, startAddress, data.ToArray()));
            data.CopyTo(Registers, startAddress);
            AfterCall?.Invoke(startAddress);
        }

        public void SafeWriteSingleRegisters(byte slaveAddress, ushort registerAddress, ushort value)
        {
            SafeWriteMutipleRegisters(slaveAddress, registerAddress, new[] { value });
        }
    }
}
