/*
 * Downloads the device's configuration file over Modbus in packets of at most 240 bytes and saves
 * it through a save dialog. XMLRead first waits for the status block to flag the file as ready and
 * takes the file size from it. For each packet it writes the packet index to the request register,
 * checks the status again and reads the packet body from register 0x0126 into that packet's offset
 * in one byte buffer. The token is checked before each request, and progress is reported after
 * each packet.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.IO;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;

namespace ConfiguratorBKU3200D.Utils
{
    class XMLreaderOptions
    {
        public IModbus Modbus { get; set; }
        public byte DeviceAddress { get; set; } = 0x01;
        public IProgress<ProgressResport> Progress { get; set; } // прогресс операции
        public CancellationToken Token { get; set; } = CancellationToken.None;
        public ushort ReadInfoXMLMBAdres { get; set; } = 0x01A2;
        public ushort RequestPacketXMLMBAdres { get; set; } = 0x01A1;
        public ushort ReadInfoXMLMBAdresSize { get; set; } = 5;

        public void Validate()
        {
            if (Modbus is null || Modbus.IsOpen == false)
                throw new Exception("Нет подключения");
        }
    }

    class XMLreader
    {
        private const int MAX_PACKET_SIZE = 0xF0;// 240 байт

        public async Task XMLreaderAsync(XMLreaderOptions option)
        {
            option.Validate();
            await Task.Run(() =>
            {
                XMLRead(option);
                if (option.Token.IsCancellationRequested)
                    option.Token.ThrowIfCancellationRequested();
            }, option.Token);
        }

        public void XMLRead(XMLreaderOptions option)
        {
            option.Validate();
            // читаем статус
            var data = new ushort[MAX_PACKET_SIZE];

            // проверяем что файл готов к записи
            for (int iter = 0; iter < 3; iter++)
            {
                data = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadInfoXMLMBAdres, option.ReadInfoXMLMBAdresSize);
                if ((data[2] & 4) == 4) // файл готов к принятию
                    break;
                Thread.Sleep(400);
            }
            // Up to three reads, 400 ms apart, wait for bit 2 of the third status register; if the
            // bit is still clear, the read fails with an IOException.
            if ((data[2] & 4) != 4)
                throw new IOException("Файл конфигурации не готов к чтению");

            // размер файла
            int dataSize = 0;
            // The size spans two registers, high part first: 0x0001 and 0x0010 give 65552 bytes.
            dataSize |= data[0] << 16;
            dataSize |= data[1];

            // проверяем на байта данных

            if (dataSize >= 917504)
                return;

            // Sizes of 917504 bytes or more have already returned without reading or saving
            // anything.
            var message = new byte[dataSize];

            // For a 500-byte file this gives 3 packets of 240, 240 and 20 bytes.
            int packetCount = (int)Math.Ceiling((double)dataSize / MAX_PACKET_SIZE);// сколько пакетов нужно запросить

            var packetIndexes = Enumerable.Range(0, packetCount).ToArray();

            foreach (var i in packetIndexes)
            {
                var index = (ushort)i;

                if (option.Token.IsCancellationRequested)
                    option.Token.ThrowIfCancellationRequested();

                option.Modbus.SafeWriteSingleRegisters(option.DeviceAddress, option.RequestPacketXMLMBAdres, index);
                data = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, option.ReadInfoXMLMBAdres, option.ReadInfoXMLMBAdresSize);

                // A packet whose status lacks bits 2 and 0 ends the read, so no file with a
                // missing packet is saved.
                if ((data[2] & 4) == 4 && (data[2] & 1) == 1) // файл *ТАК ЧИТАТЬ НАДО* &
                {
                    // проверяем на 240 байт, если 240 байт то все ок, если меньше то нужно дополнительный пакет запросить
                    if (data[4] == MAX_PACKET_SIZE)
                    {
                        // A full packet is 120 registers, or 240 bytes in native byte order,
                        // placed at offset index × 240.
                        data = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 0x0126, 120);
                        data.Take(120)
                            .SelectMany(x => BitConverter.GetBytes(x))
                            .ToArray()
                            .CopyTo(message, MAX_PACKET_SIZE * index);
                    }
                    else if (data[4] < MAX_PACKET_SIZE)
                    {
                        var requestSize = data[4];
                        ushort restCount;
                        // An odd length needs one more register: 21 bytes reads 11 registers (22
                        // bytes), which fits in buf because it holds requestSize + 1 bytes. Only
                        // requestSize bytes reach the file. A length above 240 matches neither
                        // branch, so those bytes stay zero.
                        if (data[4] % 2 > 0)
                            restCount = (ushort)(data[4] / 2 + 1);
                        else
                            restCount = (ushort)(data[4] / 2);

                        var buf = new byte[requestSize + 1];
                        data = option.Modbus.SafeReadHoldingRegister(option.DeviceAddress, 0x0126, restCount);
                        data.Take(restCount)
                            .SelectMany(x => BitConverter.GetBytes(x))
                            .ToArray()
                            .CopyTo(buf, 0);
                        buf.Take(requestSize).ToArray().CopyTo(message, MAX_PACKET_SIZE * index);
                    }

                    // The reported index is zero-based, so the last report for three packets is
                    // (3, 2).
                    option.Progress?.Report(new ProgressResport(packetIndexes.Length, index));
                }
                else
                    throw new IOException($"Пакет {index} файла конфигурации не готов");
            }

            // If the save dialog is cancelled, the downloaded bytes are discarded.
            if (CommonFunction.RequestSaveFile("Сохранение конфигурации", "xml files (*.xml)|*.xml", out string FileName))
                File.WriteAllBytes(FileName, message);
        }
    }
}
