using ConfiguratorBKU3200D.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ConfiguratorBKU3200D.Utils
{
    /// <summary>
    /// Параметры для загрузчика конфигурации в БКУ и верификации
    /// </summary>
    class ConfigurationLoaderData
    {
        /// <summary>
        /// Конфигурация
        /// </summary>
        public IConfiguration Configuration { get; set; }

        /// <summary>
        /// БКУ.
        /// Актуально, если необходимо конфигурировать/верифицировать один блок.
        /// </summary>
        public IBKU BKU { get; set; }

        /// <summary>
        /// Адрес устройства на линии связи rs485
        /// </summary>
        public byte DeviceAddress { get; set; } = 1;

        /// <summary>
        /// Отмена
        /// </summary>
        public CancellationToken Token { get; set; } = CancellationToken.None;

        /// <summary>
        /// Сведения о текущем состоянии работы 
        /// </summary>
        public IProgress<ConfigurationLoaderProgress> Progress { get; set; }
    }

    class ConfigurationLoaderProgress
    {
        /// <summary>
        /// Адрес устройства
        /// </summary>
        public DeviceAddress Address { set; get; }
        /// <summary>
        /// Номер загружаемой/верифицируемой таблицы
        /// </summary>
        public int Table { set; get; }
        /// <summary>
        /// Действие
        /// </summary>
        public ConfigurationLoaderFunctions Function { set; get; }
    }

    /// <summary>
    /// Обеспечивает запись и верификацию конфигурации в БКУ
    /// </summary>
    class ConfigurationLoader
    {
        /// <summary>
        /// Short pause in ms between table writes.
        /// </summary>
        public const int DefaultDelay = 20;
        /// <summary>
        /// Pause in ms between verify requests and before reading the answer; the comments call it
        /// a guard against error 3.
        /// </summary>
        private const int VerificationDelay = 1500;

        public IModbus Modbus { get; protected set; }
        public IBKUEnvironment BKUEnv { get; protected set; }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="modbus">Modbus</param>
        /// <param name="env">Настройки окружения БКУ</param>
        public ConfigurationLoader(IModbus modbus, IBKUEnvironment env)
        {
            Modbus = modbus;
            BKUEnv = env;
        }

        /// <summary>
        /// Перезаписать конфигурацию в блоке-мастер и во все подключенные слейвы.
        /// </summary>
        /// <param name="data">Параметры запуска записи конфигурации.</param>
        public void ConfigurateMasterBKU(ConfigurationLoaderData data)
        {
            // конфигурирование слейвов
            if (data.BKU.Mode != BKUMode.MASTER)
                ConfigurateBKU(data);
            else
            {
                var progress = new ConfigurationLoaderProgress();
                progress.Address = data.BKU.Address;
                progress.Function = ConfigurationLoaderFunctions.LOAD;

                // конфигурирование мастера
                data.Token.ThrowIfCancellationRequested();
                // The same progress object is changed and reported again for every table, so an
                // IProgress handler that keeps the reference sees later values.
                progress.Table = ConfiguratioinConverter.BKUTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertBKUs(data.BKU.BKUs), data);
                // Blocks the calling thread for 5 s after the master's unit table is written, so
                // the slaves can finish computing their tables before the checksum is requested;
                // shortening it risks a verify mismatch.
                Thread.Sleep(5000); // ждем расчета таблиц слейвами

                data.Token.ThrowIfCancellationRequested();
                progress.Function = ConfigurationLoaderFunctions.VERIFY;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.BKUTable,
                    ConfigurationCRC.CalculateBKUs(data.BKU.BKUs),
                    data);
                // A further 6 s pause after master verification; any caller that starts talking to
                // the unit next relies on this idle time.
                Thread.Sleep(6000);
            }
        }

        /// <summary>
        /// Асинхронный метод для записи конфигурации
        /// </summary>
        /// <param name="data">Параметры запуска записи конфигурации.</param>
        public async Task ConfigurateMasterBKUAsync(ConfigurationLoaderData data)
        {
            await Task.Run(() => ConfigurateMasterBKU(data));
        }

        /// <summary>
        /// Перезаписать конфигурацию в указанный блок БКУ.
        /// </summary>
        /// <param name="data">Параметры запуска записи конфигурации.</param>
        public void ConfigurateBKU(ConfigurationLoaderData data)
        {
            var progress = new ConfigurationLoaderProgress();
            progress.Address = data.BKU.Address;
            progress.Function = ConfigurationLoaderFunctions.LOAD;

            // если блок не мастер - конфигурируем концевики
            if (data.BKU.Mode != BKUMode.MASTER)
            {
                progress.Table = ConfiguratioinConverter.KLTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertKLs(data.BKU.KLs), data);
                Thread.Sleep(DefaultDelay);

                // конфигурируем датчики
                progress.Table = ConfiguratioinConverter.SensorTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertSensorsKL(data.BKU.KLs), data);
                Thread.Sleep(1000);

                // конфигурируем внешние выходы
                progress.Table = ConfiguratioinConverter.ExternalOutputTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertExternOutputKL(data.BKU.KLs), data);
                Thread.Sleep(1000);

                // конфигурируем внешние входы
                progress.Table = ConfiguratioinConverter.ExternalInputTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertExternInputKL(data.BKU.KLs), data);
                Thread.Sleep(1000);
            }

            // если блок не слейв - конфигурируем области, зоны и дренчера
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                // обрабатываем название объекта
                string cfgName = data.Configuration.Info.Name;
                // Register writes carry two bytes each, so an odd-length name gets a trailing
                // space to fill the last register; "Site1" (5 chars) becomes "Site1 " (6).
                if (cfgName.Length % 2 != 0) // если нечетное кол-во символов -> заполняем пробелом
                    cfgName += " "; // прибавляем символ пробела для корректного вывода конца строки '\0'

                // обрабатываем дату записи конфигурации
                string cfgDate = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                // The date format gives 19 characters, so this branch always adds a space, making
                // 20 bytes or 10 registers if each character converts to one byte.
                if (cfgDate.Length % 2 != 0) // если нечетное кол-во символов -> заполняем пробелом
                    cfgDate += " "; // прибавляем символ пробела для корректного вывода конца строки '\0'

                // записываем название и дату записи конфигурации
                Modbus.SafeWriteMutipleRegisters(
                    data.DeviceAddress,
                    BKUEnv.ConfigurationNameAddress,
                    CommonFunction.ConvertByteArrayToUShortArray(
                        CommonFunction.ConvertUnicodeRus(cfgName)));
                Modbus.SafeWriteMutipleRegisters(
                    data.DeviceAddress,
                    BKUEnv.ConfigurationDateAddress,
                    CommonFunction.ConvertByteArrayToUShortArray(
                        CommonFunction.ConvertUnicodeRus(cfgDate)));
                Thread.Sleep(DefaultDelay);

                // записываем области
                progress.Table = ConfiguratioinConverter.AreaTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertAreas(data.Configuration.Areas), data);
                Thread.Sleep(DefaultDelay);

                // записываем зоны
                progress.Table = ConfiguratioinConverter.ZoneTable;
                data.Progress?.Report(progress);
                // записываем только 1 байт первый 2-х байтового поля - 2 байт только для заполнения
                ushort[] reductionDelay = 
                    ConfiguratioinConverter.ConvertZoneReductionDelay(
                        data.Configuration.Zones.First().ReductionDelay);
                WriteData(new ushort[][] { reductionDelay }, data); // записываем только один раз
                WriteData(ConfiguratioinConverter.ConvertZones(data.Configuration.Zones), data);
                Thread.Sleep(DefaultDelay);

                // записываем дренчеры
                progress.Table = ConfiguratioinConverter.DelugeVeilTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertDelugeVeils(data.BKU, data.Configuration.DelugeVeils), data);
                Thread.Sleep(DefaultDelay);
            }

            // если блок не слейв - записываем таблицу внешних подключений датчиков (привязка адресов группам) по пожару
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                progress.Table = ConfiguratioinConverter.StartupTable2;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertStartTables(data.BKU.Sensors), data);
                Thread.Sleep(DefaultDelay);
            }

            // если блок не слейв - записываем таблицу внешних подключений датчиков по тревоге
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                progress.Table = ConfiguratioinConverter.ExternalSensorTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertExternalSensors(data.BKU.Sensors), data);
                Thread.Sleep(DefaultDelay);
            }

            // если блок не слейв - записываем таблицу запуска пользователем
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                progress.Table = ConfiguratioinConverter.ZoneStartTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertZoneStarts(data.Configuration.Zones), data);
                Thread.Sleep(DefaultDelay);
            }

            // если блок не слейв - записываем описание зон, области и дренчерной
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                progress.Table = ConfiguratioinConverter.ZoneDescriptionTable;
                data.Progress?.Report(progress);
                WriteData(ConfiguratioinConverter.ConvertZoneDescriptions(data.Configuration.Zones), data);
                Thread.Sleep(DefaultDelay);
            }

            // если блок не слейв - записываем описание датчиков, концевиков и внешних выходов
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                progress.Table = ConfiguratioinConverter.DeviceDescriptionTable;
                data.Progress?.Report(progress);
                // Only devices of this unit's main block with a non-empty description are sent,
                // capped at 1000 entries; further devices are dropped silently.
                IDevice[] describedDevices = data.Configuration.Devices.Where(
                    i => i.Address.MainBKU == data.BKU.Address.MainBKU && 
                        i.Description != null && i.Description.Length > 0).Take(1000).ToArray();
                WriteData(ConfiguratioinConverter.ConvertDeviceDescriptions(describedDevices), data);
                Thread.Sleep(DefaultDelay);
            }
        }

        /// <summary>
        /// Асинхронный метод для записи конфигурации в указанный блок
        /// </summary>
        /// <param name="data">Параметры запуска записи конфигурации.</param>
        public async Task ConfigurateBKUAsync(ConfigurationLoaderData data)
        {
            // The token only stops a task that has not started yet; once running, cancellation is
            // seen only through the ThrowIfCancellationRequested calls inside.
            await Task.Run(() => ConfigurateBKU(data), data.Token);
        }

        /// <summary>
        /// Проверка конфигурации БКУ
        /// </summary>
        public void VerifyBKU(ConfigurationLoaderData data)
        {
            var progress = new ConfigurationLoaderProgress();
            progress.Address = data.BKU.Address;
            progress.Function = ConfigurationLoaderFunctions.VERIFY;

            // ждем пока БКУ обработает все полученные данные
            Thread.Sleep(30000);

            // A master verifies the unit table and the master startup table; a non-master verifies
            // the KL, slave startup and external I/O tables. Both run the sensor, area and zone
            // checks below, and the deluge, external sensor and zone start checks run for every
            // mode but SLAVE.
            if (data.BKU.Mode == BKUMode.MASTER)
            {
                data.Token.ThrowIfCancellationRequested();
                progress.Table = ConfiguratioinConverter.BKUTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.BKUTable,
                    ConfigurationCRC.CalculateBKUs(data.BKU.BKUs),
                    data);

                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.StartupTable2;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.StartupTable2,
                    ConfigurationCRC.CalculateStartupTableMaster(data.BKU),
                    data);
            }

            if (data.BKU.Mode != BKUMode.MASTER) // если не мастер или мастер с подключенными слэйфами
            {
                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.KLTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.KLTable,
                    ConfigurationCRC.CalculateKLs(data.BKU.KLs),
                    data);

                // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.StartupTable2;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.StartupTable2,
                    ConfigurationCRC.CalculateStartupTableSlave(data.BKU),
                    data);

                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.ExternalOutputTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.ExternalOutputTable,
                    ConfigurationCRC.CalculateExternOutputTable(data.BKU),
                    data);

                // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.ExternalInputTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.ExternalInputTable,
                    ConfigurationCRC.CalculateExternInputTable(data.BKU),
                    data);
            }
            if (data.BKU.Mode != BKUMode.SLAVE)
            {
                // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.DelugeVeilTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.DelugeVeilTable,
                    ConfigurationCRC.CalculateDelugeVeils(data.BKU, data.Configuration.DelugeVeils),
                    data);

                // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.ExternalSensorTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.ExternalSensorTable,
                    ConfigurationCRC.CalculateExternalAddresses(data.BKU.Sensors),
                    data);

                // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
                data.Token.ThrowIfCancellationRequested();
                Thread.Sleep(VerificationDelay);
                progress.Table = ConfiguratioinConverter.ZoneStartTable;
                data.Progress?.Report(progress);
                VerifyTable(
                    ConfiguratioinConverter.ZoneStartTable,
                    ConfigurationCRC.CalculateZoneStarts(data.Configuration.Zones),
                    data);
            }

            // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
            data.Token.ThrowIfCancellationRequested();
            Thread.Sleep(VerificationDelay);
            progress.Table = ConfiguratioinConverter.SensorTable;
            data.Progress?.Report(progress);
            VerifyTable(
                ConfiguratioinConverter.SensorTable,
                ConfigurationCRC.CalculateSensors(data.BKU.Sensors),
                data);

            // ждем, чтобы не было ошибки 3, проверяем по мере надобности между запросами
            data.Token.ThrowIfCancellationRequested();
            Thread.Sleep(VerificationDelay);
            progress.Table = ConfiguratioinConverter.AreaTable;
            data.Progress?.Report(progress);
            VerifyTable(
                ConfiguratioinConverter.AreaTable, 
                ConfigurationCRC.CalculateAreas(data.Configuration.Areas), 
                data);

            data.Token.ThrowIfCancellationRequested();
            Thread.Sleep(VerificationDelay);
            progress.Table = ConfiguratioinConverter.ZoneTable;
            data.Progress?.Report(progress);
            VerifyTable(
                ConfiguratioinConverter.ZoneTable,
                ConfigurationCRC.CalculateZones(data.Configuration.Zones),
                data);
            Thread.Sleep(VerificationDelay);
        }

        public Task VerifyBKUAsync(ConfigurationLoaderData data)
        {
            // No token is passed to Task.Run here, so cancellation is observed only inside
            // VerifyBKU.
            return Task.Run(() => VerifyBKU(data));
        }

        // метод для подтверждения конфигурации
        public void ConfirmConfiguration(ConfigurationLoaderData option)
        {
            Modbus.SafeWriteSingleRegisters(
                option.DeviceAddress,
                BKUEnv.VerificationConfirmAddress,
                BKUEnv.VerificationConfirmValue);
        }

        /// <summary>
        /// Записываем пакеты в блок
        /// </summary>
        /// <param name="packets">Массив пакетов</param>
        /// <param name="option">Параметры запуска записи конфигурации.</param>
        protected void WriteData(IEnumerable<ushort[]> packets, ConfigurationLoaderData option)
        {
            foreach (ushort[] packet in packets)
            {
                option.Token.ThrowIfCancellationRequested();
                // Every packet goes to the same load register address; the unit tells tables apart
                // by the packet headers, so packet order matters.
                Modbus.SafeWriteMutipleRegisters(
                    option.DeviceAddress, BKUEnv.ConfigurationLoadAddress, packet);
                option.Token.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Проверка таблицы в БКУ
        /// </summary>
        /// <param name="table">Номер таблицы</param>
        /// <param name="etalon">CRC32 таблицы от ПК</param>
        /// <param name="data">Параметры запуска записи конфигурации.</param>
        /// <exception cref="Exception">Ошибка - таблица из блока не прошла верификацию</exception>
        protected void VerifyTable(byte table, uint etalon, ConfigurationLoaderData data)
        {
            // A zero expected value means the table is not verified at all, so a table whose
            // computed checksum is really 0 always passes.
            if (etalon == 0) //мастер для верификации некоторых таблиц не рассчитывает контрольную сумму
                return;

            // read CRC32 table from BKU
            uint crc = CRCTable(table, data);
            // verify CRC32 table
            if (crc != etalon)
                throw new Exception(
                    $"Ошибка верификации таблицы {table} БКУ {(data.BKU.Mode == BKUMode.MASTER ? (byte)0 : (byte)data.BKU.Number)} " +
                    $"({Enum.GetName(typeof(BKUMode), data.BKU.Mode)}).Ожидалось {etalon:X2}, считано {crc:X2} " +
                    $"Проверьте настройки БКУ и линии связи между БКУ-Мастер и БКУ-Ведомые. И произведите повторное конфигурирование.");
        }

        /// <summary>
        /// Проверка таблицы в БКУ
        /// </summary>
        /// <param name="table">Номер таблицы</param>
        /// <param name="data">Параметры запуска записи конфигурации.</param>
        /// <returns>CRC таблицы полученное из БКУ</returns>
        protected uint CRCTable(byte table, ConfigurationLoaderData data)
        {
            int delayCounter = 0;
            do
            {
                // The request register packs the table number in the low byte and the unit number
                // in the high byte (0 for a master) on a little-endian host; table 5 on unit 3
                // gives 0x0305.
                ushort reg = BitConverter.ToUInt16(
                    new byte[]
                    {
                                table, data.BKU.Mode == BKUMode.MASTER ? (byte)0 : (byte)data.BKU.Number
                    }, 
                    0);
                Modbus.SafeWriteSingleRegisters(data.DeviceAddress, BKUEnv.ConfigurationVerifyAddress, reg);
                Thread.Sleep(VerificationDelay);
                // Reads three registers after the request register: an echo of the request, then
                // the checksum as two words.
                ushort[] ushorts = Modbus.SafeReadHoldingRegister(
                    data.DeviceAddress, (ushort)(BKUEnv.ConfigurationVerifyAddress + 1), 3);
                // Register 2 gives the low 16 bits and register 1 the high 16 bits; registers 1 =
                // 0x1234 and 2 = 0x5678 give 0x12345678.
                uint crc = BitConverter.ToUInt32(System.BitConverter.GetBytes(ushorts[2])
                    .Concat(System.BitConverter.GetBytes(ushorts[1])).ToArray(), 0);
                // An answer counts only when the unit echoes this exact request and the checksum
                // is non-zero; otherwise the request is repeated.
                if (reg == ushorts[0] && crc != 0)
                    return crc;

                // Up to six attempts (counter 0 to 5), each with a 1.5 s wait, so about 9 s before
                // giving up.
                delayCounter++;
            } while (delayCounter <= 5);

            // Returning 1 makes VerifyTable throw unless the expected checksum is also 1.
            return 1; //если Мастер неисправен или нет подключения к БКУ-3200, то CRC="1"
        }
    }
}
