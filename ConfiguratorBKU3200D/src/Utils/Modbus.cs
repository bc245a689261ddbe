/*
 * Combines a serial port and an RTU Modbus master into one connection object for reading and
 * writing holding registers. Open builds the port from an Option, sets the master to no automatic
 * retries and 300 ms timeouts, and raises Established, or Lost on failure. Close and Dispose raise
 * Lost and release the master and the port. Each register method checks the connection and runs
 * its transaction under a shared lock, so calls from different threads never interleave on the
 * line. It then reports the outcome asynchronously through ExchangeEvent before returning or
 * rethrowing.
 */
using ConfiguratorBKU3200D.Models;
using Modbus.Device;
using Modbus.IO;
using System;
using System.IO;
using System.IO.Ports;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Either construct with an Option, which opens the port at once, or use the parameterless
    /// constructor and call Open later.
    /// </summary>
    class Modbus : IDisposable, IModbus
    {
        /// <summary>
        /// Обработчик события выполнения Modbus транзакции
        /// </summary>
        public delegate void ExchangeHandler(DataExchangeUnit unit);
        /// <summary>
        /// Обработчик события входа в сеть
        /// </summary>
        public delegate void ConnectionEstablishedHandler(string portName);
        /// <summary>
        /// Takes no arguments; raised whenever Close runs or Open fails.
        /// </summary>
        public delegate void ConnectionLostHandler();

        /// <summary>
        /// Событие выполнения Modbus транзакции
        /// </summary>
        public event ExchangeHandler ExchangeEvent;
        /// <summary>
        /// Событие входа в сеть
        /// </summary>
        public event ConnectionEstablishedHandler Established;
        /// <summary>
        /// Subscribers are notified even when Close is called on an object that was never opened,
        /// because Close raises this without any check.
        /// </summary>
        public event ConnectionLostHandler Lost;

        /// <summary>
        /// COM-порт
        /// </summary>
        protected SerialPort SerialPort { get; set; }
        /// <summary>
        /// Протокол Modbus
        /// </summary>
        public IModbusSerialMaster ModbusMaster { get; set; }

        /// <summary>
        /// Объект синхронизации для последовательного доступа к интерфейсу
        /// </summary>
        protected object syncObject = new object();

        /// <summary>
        /// Параметры подключения
        /// </summary>
        public struct Option
        {
            /// <summary>
            /// COM-порт
            /// </summary>
            public string COMPort { get; set; }
            /// <summary>
            /// Скорость
            /// </summary>
            public int Speed { get; set; }
            /// <summary>
            /// Четность
            /// </summary>
            public Parity Parity { get; set; }
            /// <summary>
            /// Число бит данных
            /// </summary>
            public int BitData { get; set; }
            /// <summary>
            /// Число стоповых бит
            /// </summary>
            public StopBits StopBits { get; set; }

            /// <summary>
            /// Конструктор
            /// </summary>
            /// <param name="port">COM-порт</param>
            /// <param name="speed">Скорость</param>
            /// <param name="parity">Четность</param>
            /// <param name="bitData">Биты данных</param>
            /// <param name="stopBits">Стоп биты</param>
            public Option(string port, int speed = 19200, Parity parity = Parity.None, int bitData = 8, StopBits stopBits = StopBits.Two)
            {
                // The defaults give 19200 baud, no parity, 8 data bits and two stop bits, so only
                // the port name is required.
                COMPort = port;
                Speed = speed;
                Parity = parity;
                BitData = bitData;
                StopBits = stopBits;
            }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        public Modbus() { }


        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="option">Параметры подключения</param>
        public Modbus(Option option)
        {
            // Opening here means the constructor throws, after raising Lost, if the port cannot be
            // opened.
            Open(option);
        }

        /// <summary>
        /// Освобождение занятых ресурсов
        /// </summary>
        public void Dispose()
        {
            // Dispose only delegates to Close.
            Close();
        }

        /// <summary>
        /// Состояние подключения
        /// </summary>
        public bool IsOpen => SerialPort?.IsOpen ?? false;

        /// <summary>
        /// Имя текущего COM-порта
        /// </summary>
        public string PortName => SerialPort?.PortName;

        /// <summary>
        /// Открывает последовательный порт и обновляет состояние Modbus 
        /// </summary>
        /// <param name="option">Параметры подключения</param>
        public void Open(Option option)
        {
            // An open connection is closed first, which raises Lost before the new port is tried.
            if (SerialPort != null && IsOpen)
            {
                Close();
            }

            try
            {
                // A new SerialPort is created on every call rather than reusing the previous
                // instance.
                SerialPort = new SerialPort(option.COMPort, option.Speed, option.Parity, option.BitData, option.StopBits);
                SerialPort.Open();

                ModbusMaster = ModbusSerialMaster.CreateRtu(SerialPort);
                // Retries are disabled, so each failed transaction reaches the caller at once and
                // callers such as the firmware send loop decide on retrying. Reads and writes time
                // out after 300 ms.
                ModbusMaster.Transport.Retries = 0;
                ModbusMaster.Transport.WaitToRetryMilliseconds = 300;
                ModbusMaster.Transport.ReadTimeout = 300;
                ModbusMaster.Transport.WriteTimeout = 300;

                // Established carries the port name and is raised only after both the port and the
                // master are ready.
                Established?.Invoke(option.COMPort);
            }
            catch
            {
                // Any failure while creating or opening the port or the master raises Lost, then
                // the original exception is rethrown unchanged.
                Lost?.Invoke();
                throw;
            }

        }

        /// <summary>
        /// Закрытие соединения
        /// </summary>
        public void Close()
        {
            // Lost is raised before the master is disposed and the port closed. The
            // null-conditional calls let Close run even before any Open.
            Lost?.Invoke();
            ModbusMaster?.Dispose();
            SerialPort?.Close();
        }

        /// <summary>
        /// Прочитать значения регистров хранения (функция 03)
        /// </summary>
        /// <param name="slaveAddress">Адрес устройства</param>
        /// <param name="startAddress">Адрес первого регистра</param>
        /// <param name="numberOfPoints">Число регистров</param>
        public ushort[] SafeReadHoldingRegister(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            // The open check happens outside the lock. The lock then serialises the exchange
            // itself with the other register methods, which share syncObject.
            if (!IsOpen) throw new IOException("Не соединения");

            lock (syncObject)
            {
                try
                {
                    var responce = ModbusMaster?.ReadHoldingRegisters(slaveAddress, startAddress, numberOfPoints);
                    // BeginInvoke runs the handler asynchronously, so logging neither delays the
                    // caller nor lengthens the time the lock is held. ByteReceived counts two
                    // bytes per register; reading 10 registers reports 20.
                    ExchangeEvent?.BeginInvoke(new DataExchangeUnit
                    {
                        Address = slaveAddress,
                        Function = 0x03,
                        Register = startAddress,
                        ResponseStatus = "OK",
                        ByteReceived = responce.Length * 2,
                        ReceivedData = responce
                    }, null, null);

                    return responce;
                }
                catch (Exception ex)
                {
                    // A failed read is reported with the exception message as its status and no
                    // data, then rethrown so callers still see the error.
                    ExchangeEvent?.BeginInvoke(new DataExchangeUnit
                    {
                        Address = slaveAddress,
                        Function = 0x03,
                        Register = startAddress,
                        ResponseStatus = ex.Message
                    }, null, null);
                    throw;
                }
            }
        }


        /// <summary>
        /// Записать в регистры хранения значения из массива data (функция 16)
        /// </summary>
        /// <param name="slaveAddress">Адрес устройства</param>
        /// <param name="startAddress">Адрес первого регистра</param>
        /// <param name="data">Массив данных</param>
        public void SafeWriteMutipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            if (!IsOpen) throw new IOException("Не соединения");

            lock (syncObject)
            {
                try
                {
                    ModbusMaster?.WriteMultipleRegisters(slaveAddress, startAddress, data);
                    // Function 0x10 is reported with the registers sent. ByteTransmitted is twice
                    // the register count, e.g. 123 registers give 246.
                    ExchangeEvent?.BeginInvoke(new DataExchangeUnit
                    {
                        Address = slaveAddress,
                        Function = 0x10,
                        Register = startAddress,
                        ResponseStatus = "OK",
                        ByteTransmitted = data.Length * 2,
                        SendedData = data
                    }, null, null);
                }
                catch (Exception ex)
                {
                    // Unlike a failed read, a failed write still reports the data it tried to
                    // send.
                    ExchangeEvent?.BeginInvoke(new DataExchangeUnit
                    {
                        Address = slaveAddress,
                        Function = 0x10,
                        Register = startAddress,
                        ResponseStatus = ex.Message,
                        ByteTransmitted = data.Length * 2,
                        SendedData = data
                    }, null, null);
                    throw;
                }
            }
        }

        /// <summary>
        /// Записать значение в регистр хранения (функция 06)
        /// </summary>
        /// <param name="slaveAddress">Адрес устройства</param>
        /// <param name="startAddress">Адрес регистра</param>
        /// <param name="value">Значение</param>
        public void SafeWriteSingleRegisters(byte slaveAddress, ushort startAddress, ushort value)
        {
            if (!IsOpen) throw new IOException("Не соединения");

            lock (syncObject)
            {
                try
                {
                    ModbusMaster?.WriteSingleRegister(slaveAddress, startAddress, value);
                    // A single-register write reports 2 transmitted bytes and wraps the value in a
                    // one-element array.
                    ExchangeEvent?.BeginInvoke(new DataExchangeUnit
                    {
                        Address = slaveAddress,
                        Function = 0x06,
                        Register = startAddress,
                        ResponseStatus = "OK",
                        ByteTransmitted = 2,
                        SendedData = new ushort[] { value }
                    }, null, null);
                }
                catch (Exception ex)
                {
                    ExchangeEvent?.BeginInvoke(new DataExchangeUnit
                    {
                        Address = slaveAddress,
                        Function = 0x06,
                        Register = startAddress,
                        ResponseStatus = ex.Message,
                        ByteTransmitted = 2,
                        SendedData = new ushort[] { value }
                    }, null, null);
                    // The exception propagates after the event has been queued.
                    throw;
                }
            }
        }
    }
}
