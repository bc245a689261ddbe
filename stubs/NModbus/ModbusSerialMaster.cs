// A small replacement of the NModbus surface that Utils/Modbus.cs calls, written for this project
// because no registry serves NModbus: a Modbus RTU master for functions 03, 06 and 16.
using Modbus.IO;
using System;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    /// <summary>
    /// Modbus RTU master over a serial port.
    /// </summary>
    public interface IModbusSerialMaster : IDisposable
    {
        ModbusSerialTransport Transport { get; }

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
    }

    /// <summary>
    /// Builds the requests and checks the replies' contents; framing, CRC and retries are the transport's.
    /// </summary>
    public class ModbusSerialMaster : IModbusSerialMaster
    {
        private ModbusSerialMaster(SerialPort port)
        {
            Transport = new ModbusSerialTransport(port);
        }

        /// <summary>
        /// Creates an RTU master over a port that is already open.
        /// </summary>
        public static IModbusSerialMaster CreateRtu(SerialPort port) => new ModbusSerialMaster(port);

        public ModbusSerialTransport Transport { get; }

        public void Dispose() => Transport.Dispose();

        /// <summary>
        /// Function 03: reads 1..125 holding registers.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            if (numberOfPoints < 1 || numberOfPoints > 125)
                throw new ArgumentException("Number of registers must be 1..125", nameof(numberOfPoints));

            var reply = Transport.Exchange(Request(slaveAddress, 0x03, startAddress, numberOfPoints, 0), 5 + 2 * numberOfPoints);
            if (reply[2] != 2 * numberOfPoints)
                throw new IOException($"Wrong byte count {reply[2]} in the reply");

            var values = new ushort[numberOfPoints];
            for (int i = 0; i < values.Length; i++)
                values[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return values;
        }

        /// <summary>
        /// Function 16: writes 1..123 holding registers.
        /// </summary>
        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            if (data == null || data.Length < 1 || data.Length > 123)
                throw new ArgumentException("Number of registers must be 1..123", nameof(data));

            var request = Request(slaveAddress, 0x10, startAddress, (ushort)data.Length, 1 + 2 * data.Length);
            request[6] = (byte)(2 * data.Length);
            for (int i = 0; i < data.Length; i++)
            {
                request[7 + 2 * i] = (byte)(data[i] >> 8);
                request[8 + 2 * i] = (byte)data[i];
            }
            CheckEcho(request, Transport.Exchange(request, 8));
        }

        /// <summary>
        /// Function 06: writes one holding register.
        /// </summary>
        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            var request = Request(slaveAddress, 0x06, registerAddress, value, 0);
            CheckEcho(request, Transport.Exchange(request, 8));
        }

        /// <summary>
        /// Address, function and two big-endian words, then extra bytes and two left for the CRC.
        /// </summary>
        private static byte[] Request(byte slaveAddress, byte function, ushort first, ushort second, int extra)
        {
            var request = new byte[8 + extra];
            request[0] = slaveAddress;
            request[1] = function;
            request[2] = (byte)(first >> 8);
            request[3] = (byte)first;
            request[4] = (byte)(second >> 8);
            request[5] = (byte)second;
            return request;
        }

        /// <summary>
        /// Functions 06 and 16 answer with the request's register address and value or quantity.
        /// </summary>
        private static void CheckEcho(byte[] request, byte[] reply)
        {
            for (int i = 2; i < 6; i++)
                if (reply[i] != request[i])
                    throw new IOException("The reply does not echo the request");
        }
    }
}
