// A small replacement of the NModbus surface that Utils/Modbus.cs calls, written for this project
// because no registry serves NModbus: RTU framing, CRC-16, timeouts and retries over a serial port.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Modbus.IO
{
    /// <summary>
    /// Sends an RTU request and reads its reply; every failure throws.
    /// </summary>
    public class ModbusSerialTransport : IDisposable
    {
        private SerialPort port;

        internal ModbusSerialTransport(SerialPort port)
        {
            this.port = port;
        }

        /// <summary>
        /// Attempts after a failed first one.
        /// </summary>
        public int Retries { get; set; }
        public int WaitToRetryMilliseconds { get; set; }
        /// <summary>
        /// The longest wait for the next bytes of a reply, in milliseconds, as SerialPort.ReadTimeout.
        /// </summary>
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;

        /// <summary>
        /// The port stays the caller's to close; a disposed transport only refuses further requests.
        /// </summary>
        public void Dispose() => port = null;

        /// <summary>
        /// Fills in the request's last two bytes with its CRC, sends it and returns the checked reply
        /// of replyLength bytes (address, function, ..., CRC).
        /// </summary>
        internal byte[] Exchange(byte[] request, int replyLength)
        {
            var crc = Crc(request, request.Length - 2);
            request[request.Length - 2] = (byte)crc;
            request[request.Length - 1] = (byte)(crc >> 8);

            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return Transact(request, replyLength);
                }
                catch (Exception) when (attempt < Retries)
                {
                    Thread.Sleep(WaitToRetryMilliseconds);
                }
            }
        }

        private byte[] Transact(byte[] request, int replyLength)
        {
            var serialPort = port ?? throw new ObjectDisposedException(nameof(ModbusSerialTransport));
            // Bytes left over from an earlier, failed exchange must not be taken for this reply.
            serialPort.DiscardInBuffer();
            serialPort.WriteTimeout = WriteTimeout;
            serialPort.ReadTimeout = ReadTimeout;
            serialPort.Write(request, 0, request.Length);

            var reply = new byte[replyLength];
            Read(serialPort, reply, 0, 2);
            // An exception reply is address, function | 0x80, exception code and CRC.
            var isExceptionReply = reply[1] == (request[1] | 0x80);
            var length = isExceptionReply ? 5 : replyLength;
            Read(serialPort, reply, 2, length - 2);

            if (Crc(reply, length - 2) != (reply[length - 2] | reply[length - 1] << 8))
                throw new IOException("Reply CRC error");
            if (reply[0] != request[0])
                throw new IOException($"Reply from slave {reply[0]} instead of {request[0]}");
            if (isExceptionReply)
                throw new IOException($"Slave {reply[0]} returned exception code {reply[2]} to function {request[1]}");
            if (reply[1] != request[1])
                throw new IOException($"Reply function {reply[1]} instead of {request[1]}");
            return reply;
        }

        /// <summary>
        /// Reads count bytes; the port throws TimeoutException when no byte comes within ReadTimeout.
        /// </summary>
        private static void Read(SerialPort serialPort, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                var read = serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        /// <summary>
        /// CRC-16/MODBUS: reflected polynomial 0xA001, initial value 0xFFFF; sent low byte first.
        /// </summary>
        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
