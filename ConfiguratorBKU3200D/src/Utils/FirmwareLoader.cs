/*
 * Splits a firmware image into numbered packets of at most 240 data bytes. Each packet gets a
 * 6-byte header and is written with Modbus function 16 to one fixed register address of one
 * device. LoadAsync validates the options and runs Send on a thread-pool task. Send validates
 * again, sends the packets in order, retries a failed write and reports progress after each
 * packet. Cancellation is checked before each packet and between retries.
 */
using ConfiguratorBKU3200D.Models;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Holds everything Send needs. Data and an open Modbus connection must be set before use; the
    /// register address defaults to 994 and the device address to 1.
    /// </summary>
    class FirmwareLoaderOption
    {
        /// <summary>
        /// Данные прошивки
        /// </summary>
        public byte[] Data;
        /// <summary>
        /// Адрес по которму записывается прошивка
        /// </summary>
        public ushort LoadAddress { get; set; } = 994;
        /// <summary>
        /// Адрес устройства
        /// </summary>
        public byte DeviceAddress { get; set; } = 1;
        /// <summary>
        /// Модбас
        /// </summary>
        public IModbus Modbus { get; set; }
        /// <summary>
        /// Обработчик прогресса
        /// </summary>
        public IProgress<ProgressResport> Progress { get; set; }
        /// <summary>
        /// Маркер отмены
        /// </summary>
        public CancellationToken Token { get; set; } = CancellationToken.None;

        /// <summary>
        /// Проверка именение полей
        /// </summary>
        public void Validate()
        {
            if (Data == null || Data.Length == 0) throw new Exception("Отсутствуют данные прошивки");
            if (Modbus == null || !Modbus.IsOpen) throw new Exception("Нет подключения");
        }
    }
    class FirmwareLoader
    {
        /// <summary>
        /// Максимальный размер пакета
        /// </summary>
        const int MAX_PACKET_SIZE = 240;

        /// <summary>
        /// Загрузка прошивки на устройства
        /// </summary>
        /// <param name="option">Параметры загрузки</param>
        public async Task LoadAsync(FirmwareLoaderOption option)
        {
            // Проверка параметров
            option.Validate();

            // Выполнение задачи
            await Task.Run(() =>
            {
                Send(option);
                if (option.Token.IsCancellationRequested) option.Token.ThrowIfCancellationRequested();

            }, option.Token);
        }


        /// <summary>
        /// Отправка данных
        /// </summary>
        /// <param name="option">Параметры загрузки</param>
        public void Send(FirmwareLoaderOption option)
        {
            option.Validate();
            // Вычисление числа пакетов прошивки
            int packetCount = (int)Math.Ceiling(option.Data.Length / (double)MAX_PACKET_SIZE);

            int dataOffset = 0;
            int transmittedByteCount = 0;

            // Packets are numbered from zero. For example, 500 bytes give packetCount 3, with
            // payloads of 240, 240 and 20 bytes.
            foreach (var numPack in Enumerable.Range(0, packetCount).ToArray())
            {
                if (option.Token.IsCancellationRequested) option.Token.ThrowIfCancellationRequested();
                dataOffset = numPack * MAX_PACKET_SIZE;

                Int32 countBytes = 0;

                // Only the last packet can be shorter. An image of exactly 480 bytes still ends
                // with a full packet, because the else branch takes the remaining 240.
                if (dataOffset + MAX_PACKET_SIZE < option.Data.Length) countBytes = MAX_PACKET_SIZE;
                else countBytes = option.Data.Length - dataOffset;

                byte[] pack;

                // An odd payload gets one trailing zero byte so the array converts into whole
                // 16-bit registers; e.g. 21 payload bytes give a 28-byte array, 14 registers.
                if ((countBytes % 2) != 0) pack = new byte[6 + countBytes + 1];
                else pack = new byte[6 + countBytes];

                // Bytes 0-1 hold the packet number and bytes 2-3 the packet count, high byte
                // first. Byte 4 is zero and byte 5 the payload length, which fits in one byte
                // because it never exceeds 240.
                pack[0] = (byte)((numPack >> 8) & 0xFF);
                pack[1] = (byte)(numPack & 0xFF);
                pack[2] = (byte)((packetCount >> 8) & 0xFF);
                pack[3] = (byte)(packetCount & 0xFF);
                pack[4] = 0x00;
                pack[5] = (byte)countBytes;

                option.Data.Skip(dataOffset).Take(countBytes).ToArray().CopyTo(pack, 6);

                ushort[] serialData = CommonFunction.ConvertByteArrayToUShortArray(pack);
                // Counts failed write attempts for the current packet.
                int i = 0;
                while (!option.Token.IsCancellationRequested)
                {
                    try
                    {
                        option.Modbus.SafeWriteMutipleRegisters(option.DeviceAddress, option.LoadAddress, serialData);
                        transmittedByteCount += countBytes;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure of a packet is reported, with the bytes sent so
                        // far. When the 52nd attempt fails (i is 51), the transfer is abandoned
                        // with an IOException.
                        if (i == 0)
                            option.Progress?.Report(new ProgressResport(option.Data.Length, transmittedByteCount, $"Сбой при отправке {numPack} пакета данных. Ошибка: {ex.Message}"));
                        if (i > 50) throw new IOException("Сбой передачи данных");
                    }

                    i++;
                }
                // Sent after each packet with the running byte total, so the final report equals
                // the image length once every packet has been written.
                option.Progress?.Report(new ProgressResport(option.Data.Length, transmittedByteCount));
            }
        }
    }
}
