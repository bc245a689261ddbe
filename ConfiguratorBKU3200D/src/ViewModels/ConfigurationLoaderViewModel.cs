using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Collections.Generic;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Вью-модель записи-конфигурации
    /// </summary>
    class ConfigurationLoaderViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Интерфейс для запуска заданий - долгосрочных задач на многопоточном выполнении
        /// </summary>
        protected IProgress<ConfigurationLoaderProgress> progress;

        /// <summary>
        /// Источник сигнала выполнения записи
        /// </summary>
        protected CancellationTokenSource loadTokenSource;

        /// <summary>
        /// Источник сигнала выполнения верификации
        /// </summary>
        protected CancellationTokenSource verificationTokenSource;

        /// <summary>
        /// Признак запущена ли запись конфигурации
        /// </summary>
        protected bool isLoad;

        /// <summary>
        /// Признак запущена ли проверка записанной конфигурации
        /// </summary>
        protected bool isVerify;

        /// <summary>
        /// Прогресс записи конфигурации
        /// </summary>
        protected int loadProgress;

        /// <summary>
        /// Прогресс верификации
        /// </summary>
        protected int verificationProgress;

        /// <summary>
        /// Команда для выполнения записи конфигурации
        /// </summary>
        public ICommand LoadCommand { get; protected set; }

        /// <summary>
        /// Команда для прерывания записи конфигурации
        /// </summary>
        public ICommand CancelLoadCommand { get; protected set; }

        /// <summary>
        /// Команда для выполнения верификации
        /// </summary>
        public ICommand VerificationCommand { get; protected set; }

        /// <summary>
        /// Команда для прерывания верификации
        /// </summary>
        public ICommand CancelVerificationCommand { get; protected set; }

        /// <summary>
        /// Команда для записи и проверки конфигурации
        /// </summary>
        public ICommand LoadAndVerificationCommand { get; protected set; }

        /// <summary>
        /// Команда для очистки лога
        /// </summary>
        public ICommand ClearLogCommand { get; protected set; }

        /// <summary>
        /// Команда для загрузки конфигурации из файла
        /// </summary>
        public ICommand LoadXMLFileCommand { get; protected set; }

        /// <summary>
        /// Признак запущена ли запись конфигурации
        /// </summary>
        public bool IsLoad
        {
            get { return isLoad; }
            protected set
            {
                this.isLoad = value;
                OnPropertyChanged("IsLoad");
            }
        }

        /// <summary>
        /// Признак запущена ли проверка конфигурации
        /// </summary>
        public bool IsVerify
        {
            get { return isVerify; }
            protected set
            {
                this.isVerify = value;
                OnPropertyChanged("IsVerify");
            }
        }

        /// <summary>
        /// Текст лога
        /// </summary>
        public string Log
        {
            get { return log; }
            protected set
            {
                log = value;
                OnPropertyChanged("Log");
            }
        }

        /// <summary>
        /// Текст лога
        /// </summary>
        protected string log = String.Empty;

        /// <summary>
        /// Прогресс записи конфигурации
        /// </summary>
        public int LoadProgress
        {
            get { return loadProgress; }
            set
            {
                this.loadProgress = value;
                OnPropertyChanged("LoadProgress");
            }
        }

        /// <summary>
        /// Прогресс проверки ранее записанной конфигурации
        /// </summary>
        public int VerificationProgress
        {
            get { return verificationProgress; }
            set
            {
                this.verificationProgress = value;
                OnPropertyChanged("VerificationProgress");
            }
        }

        protected IConfiguration configuration;

        /// <summary>
        /// Конфигурация
        /// </summary>
        public IConfiguration Configuration
        {
            get { return configuration; }
            set
            {
                // Setting a new configuration clears the log and reloads the device tree, so the
                // selection always refers to the current configuration.
                ClearLog(); // Удаляем лог
                configuration = value;
                // Assigned after the field so the tree and the view model hold the same
                // configuration.
                TreeConfigurableDevices.Configuration = value; // Загружаем информацию о конфигурации в дерево устройств
            }
        }

        /// <summary>
        /// Интерфейс для связи с БКУ
        /// </summary>
        public IModbus Modbus { get; set; }

        /// <summary>
        /// Адрес устройства
        /// </summary>
        public int DeviceAddress { get; set; } = 1;

        /// <summary>
        /// Параметры БКУ
        /// </summary>
        public IBKUEnvironment BKUEnvironment { get; set; } = new BKUEnvironment();

        /// <summary>
        /// Модель дерева доступных для записи конфигурации устройств
        /// </summary>
        public TreeConfigurableDevices TreeConfigurableDevices { get; protected set; } = new TreeConfigurableDevices();

        /// <summary>
        /// Конструктор
        /// </summary>
        public ConfigurationLoaderViewModel()
        {
            // Progress<T> captures the UI synchronization context at construction, so reports from
            // background work reach AddExecutionStepMessage on the UI thread. The view model must
            // therefore be created on the UI thread.
            progress = new Progress<ConfigurationLoaderProgress>(report =>
            {
                AddExecutionStepMessage(report);
            });
            // async lambdas become async void handlers; each called method catches its own
            // exceptions, so nothing escapes to the dispatcher from these paths.
            LoadCommand = new RelayCommand(async o => { await Load(); });
            CancelLoadCommand = new RelayCommand(o => { CancelLoad(); });
            VerificationCommand = new RelayCommand(async o => { await Verification(); });
            CancelVerificationCommand = new RelayCommand(o => { CancelVerification(); });
            LoadAndVerificationCommand = new RelayCommand(async o => { await WriteAndVerificationData(); });
            LoadXMLFileCommand = new RelayCommand(async o => { LoadXMLFile(); });
            ClearLogCommand = new RelayCommand(o => { ClearLog(); });
        }

        /// <summary>
        /// Очищает окно с логами
        /// </summary>
        public void ClearLog()
        {
            Log = String.Empty;
        }

        /// <summary>
        /// Прерывание записи конфигурации
        /// </summary>
        public void CancelLoad()
        {
            loadTokenSource?.Cancel();
        }

        /// <summary>
        /// Прерывание верификации конфигурации
        /// </summary>
        public void CancelVerification()
        {
            verificationTokenSource?.Cancel();
        }

        /// <summary>
        /// Проверка на наличие связи, на наличие выбранной конфигурации
        /// </summary>
        private void ValidateBaseCondition()
        {
            if (Configuration == null) { throw new Exception("Нет данных"); }
            if (!Modbus.IsOpen) { throw new Exception("Нет соединения"); }
            // Guards against starting a second operation while one runs; IsLoad and IsVerify are
            // set only after validation passes.
            if (IsVerify || IsLoad) { throw new Exception("Дождитесь завершения предыдущей операции"); };
            if (!TreeConfigurableDevices.GetConfigurableDevices().Any()) { throw new Exception("Не выбрано ни одного устройства"); }
        }

        /// <summary>
        /// Проверка возможности выполнения Верификации
        /// </summary>
        private void ValidateVerificationCondition()
        {
            ValidateBaseCondition();
        }

        /// <summary>
        /// Проверка возможности выполнения записи конфигурации
        /// </summary>
        private void ValidateLoadCondition()
        {
            ValidateBaseCondition();
            // A write requires whole groups: at least one selected head unit, and for each
            // selected head unit, the number of its selected subordinates must equal CountBKU.
            // Selected subordinates of an unselected head unit are not rejected here.
            var deviceAddreses = TreeConfigurableDevices.GetConfigurableDevices().ToList();
            var configuratedDevices = Configuration.MasterBKUs.Where(i => deviceAddreses.Contains(i.Address));
            if (!configuratedDevices.Any()) { throw new Exception("При конфигурировании должен бытть выбрано головное устройство и все подчиненные"); }
            foreach (var bku in configuratedDevices)
            {
                // Compares against CountBKU, not BKUs.Count, so a mismatch between the two also
                // blocks the write.
                if (bku.BKUs.Count(i => deviceAddreses.Contains(i.Address)) != bku.CountBKU)
                { throw new Exception("При конфигурировании должен быть выбрано головное устройство и все подчиненные"); }
            }
        }

        /// <summary>
        /// Загрузка конфигурации
        /// </summary>
        public async Task Load()
        {
            try
            {
                ValidateLoadCondition();
                IsLoad = true;
                await WriteData(TreeConfigurableDevices.GetConfigurableDevices().ToList()); // запускаем задание
                AddLog("Загрузка успешно завершена");
                MessageBoxWindow.Show("Загрузка", "Успешно завершена");
            }
            catch (OperationCanceledException)
            {
                AddLog("Загрузка отменена");
                MessageBoxWindow.Show("Загрузка", "Отменена");
            }
            catch (Exception exp)
            {
                // The inner exception message is appended when present; without one the message
                // ends with a trailing space.
                string message = exp.Message + " " + exp.InnerException?.Message;
                AddLog("Ошибка " + message);
                MessageBoxWindow.Show("Ошибка", message);
            }
            finally
            {
                IsLoad = false;
            }
        }

        public async Task LoadXMLFile()
        {
            try
            {
                ValidateLoadCondition();
                IsLoad = true;
                await WriteData(TreeConfigurableDevices.GetConfigurableDevices().ToList()); // запускаем задание
                AddLog("Загрузка успешно завершена");
                MessageBoxWindow.Show("Загрузка", "Успешно завершена");
            }
            catch (OperationCanceledException)
            {
                AddLog("Загрузка отменена");
                MessageBoxWindow.Show("Загрузка", "Отменена");
            }
            catch (Exception exp)
            {
                string message = exp.Message + " " + exp.InnerException?.Message;
                AddLog("Ошибка " + message);
                MessageBoxWindow.Show("Ошибка", message);
            }
            finally
            {
                IsLoad = false;
            }
        }

        /// <summary>
        /// Верификация конфигурации
        /// </summary>
        public async Task Verification()
        {
            try
            {
                ValidateVerificationCondition();
                IsVerify = true;
                await VerificationData(TreeConfigurableDevices.GetConfigurableDevices().ToList()); // запускаем задание
                AddLog("Проверка успешно завершена");
                MessageBoxWindow.Show("Проверка", "Успешно завершена");
            }
            catch (OperationCanceledException)
            {
                AddLog("Проверка прервана");
                MessageBoxWindow.Show("Проверка", "Прервана пользователем");
            }
            catch (Exception exp)
            {
                string message = exp.Message + " " + exp.InnerException?.Message;
                AddLog("Ошибка " + message);
                MessageBoxWindow.Show("Ошибка", message);
            }
            finally
            {
                IsVerify = false;
            }
        }

        /// <summary>
        /// Конфигурирование (запись конфигурации и последующая верификация)
        /// </summary>
        private async Task WriteAndVerificationData()
        {
            try
            {
                ValidateLoadCondition();
                // Clearing the sources before the run means a Cancel pressed in the gap before
                // WriteData creates its source is ignored.
                loadTokenSource = null;
                verificationTokenSource = null;
                IsLoad = true;
                // Both flags stay set for the whole combined run, so neither Load nor Verification
                // can start in between the two phases.
                IsVerify = true;
                LoadProgress = 0;
                VerificationProgress = 0;

                var devices = TreeConfigurableDevices.GetConfigurableDevices().ToList();
                
                await WriteData(devices); // запускаем задание
                AddLog("Загрузка успешно завершена, запускаю проверку ...");
                
                // Uses the same device list captured before the write, so a change of selection in
                // the tree during the write does not alter what gets checked.
                await VerificationData(devices);
                AddLog("Проверка успешно завершена");
            }
            catch (OperationCanceledException)
            {
                // Cancelling either phase ends the whole combined run, and unlike the separate
                // commands no message box is shown.
                AddLog("Операция прервана");
            }
            catch (Exception exp)
            {
                string message = exp.Message + " " + exp.InnerException?.Message;
                AddLog("Ошибка " + message);
                MessageBoxWindow.Show("Ошибка", message);
            }
            finally
            {
                IsLoad = false;
                IsVerify = false;
            }
        }

        /// <summary>
        /// Запись конфигурации
        /// </summary>
        /// <param name="configurableDevices">Список устройств конфигурации</param>
        private async Task WriteData(IEnumerable<DeviceAddress> configurableDevices)
        {
            int all = configurableDevices.Count();
            int current = 0;
            LoadProgress = 0;

            // Инициализируем класс с параметрами задания
            loadTokenSource = new CancellationTokenSource();
            var option = new ConfigurationLoaderData
            {
                DeviceAddress = (byte)DeviceAddress, // адрес устройства
                Token = loadTokenSource.Token, // токен для прерывания потока
                Configuration = Configuration, // конфигурация
                Progress = progress // обратная связь с UI
            };

            var loader = new ConfigurationLoader(Modbus, BKUEnvironment);
            // Iterates the full configuration, not just the selected list; a head unit is visited
            // even when only some of its subordinates are selected. Reads the backing field, so a
            // configuration set during a write is not picked up mid-loop.
            foreach (var masterBKU in configuration.MasterBKUs)
            {
                option.BKU = masterBKU;

                // проверяем нужно ли писать конфигурацию в master
                bool isConfigurateMaster = configurableDevices.Contains(masterBKU.Address);
                if (isConfigurateMaster)
                {
                    await loader.ConfigurateMasterBKUAsync(option);
                    // Progress counts one step per selected device. Example: 1 head unit plus 3
                    // subordinates gives all = 4, so steps report 1/4, 2/4 and so on through
                    // CalculateProgress.
                    LoadProgress = CommonFunction.CalculateProgress(all, ++current);
                }

                // ищем список устройств для записи конфигурации
                var slaveBKUs = masterBKU.BKUs.Where(i => configurableDevices.Contains(i.Address)).ToList();
                bool isConfigurateSlave = slaveBKUs.Count > 0;

                // Non-short-circuit & is used, but both operands are plain bools already computed,
                // so it behaves like &&. The operator is asked to switch subordinates into
                // configuration mode only when the head unit itself was just written; answering No
                // skips every subordinate of this head unit and they are counted as done.
                if (isConfigurateMaster & isConfigurateSlave)
                {
                    isConfigurateSlave = MessageBoxWindow.Show("Конфигурирование", $"Включите конфигурационнный режим у дочерних БКУ головного БКУ {masterBKU.Number}. Продолжить?", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
                }

                // пишем конфигурацию master, если нужно
                if (isConfigurateMaster && masterBKU.Mode == BKUMode.WORKMODE)
                {
                    await loader.ConfigurateBKUAsync(option);
                }

                if (isConfigurateSlave) // пишем в slaveBKU, если нужно
                {
                    foreach (var slaveBKU in slaveBKUs)
                    {
                        // The same option object is reused for every device; only BKU changes, so
                        // the token, configuration and progress sink stay shared across the loop.
                        option.BKU = slaveBKU;
                        await loader.ConfigurateBKUAsync(option);
                        LoadProgress = CommonFunction.CalculateProgress(all, ++current);
                    }
                }
                else // отмечаем прогресс, что прошли этап
                {
                    // Skipped subordinates still add to current so the bar reaches its end, e.g. 1
                    // written head unit plus 3 skipped subordinates gives current = 4 of 4.
                    current += slaveBKUs.Count;
                    LoadProgress = CommonFunction.CalculateProgress(all, current);
                }
            }
        }


        /// <summary>
        /// Верификация загруженной ранее конфигурации
        /// </summary>
        /// <param name="configurableDevices">Список устройств конфигурации</param>
        private async Task VerificationData(IEnumerable<DeviceAddress> configurableDevices)
        {
            int all = configurableDevices.Count();
            int current = 0;
            VerificationProgress = 0;

            // Инициализируем класс с параметрами задания
            verificationTokenSource = new CancellationTokenSource();
            var option = new ConfigurationLoaderData
            {
                DeviceAddress = (byte)DeviceAddress, // адрес устройства
                Token = verificationTokenSource.Token, // токен для прерывания потока
                Configuration = Configuration, // конфигурация
                Progress = progress // обратная связь с UI
            };

            var loader = new ConfigurationLoader(Modbus, BKUEnvironment);

            // Пробегаемся по списку BKU (master BKU содержит слейвы в себе).
            foreach (var masterBKU in Configuration.MasterBKUs)
            {
                // Инициализируем параметры задания
                bool isVerifyMasterBKU = configurableDevices.Contains(masterBKU.Address);
                if (isVerifyMasterBKU)
                {
                    option.BKU = masterBKU;
                    await loader.VerifyBKUAsync(option); // верифицируем master BKU.
                    VerificationProgress = CommonFunction.CalculateProgress(all, ++current);
                }

                // Пробегаемся по подчиенным
                var slaveBKUs = masterBKU.BKUs.Where(i => configurableDevices.Contains(i.Address)).ToArray();
                // Subordinates are checked even when their head unit is not selected, unlike the
                // write, which relies on the head/subordinate rule in ValidateLoadCondition.
                foreach (var slaveBKU in slaveBKUs)
                {
                    option.BKU = slaveBKU;
                    await loader.VerifyBKUAsync(option);
                    VerificationProgress = CommonFunction.CalculateProgress(all, ++current);
                }

                // Confirmation is sent only when the head unit and every one of its subordinates
                // were checked in this run, and only for the new firmware. A partial selection
                // therefore never confirms. This call is not awaited.
                if (isVerifyMasterBKU & (slaveBKUs.Length == masterBKU.CountBKU) & (BKUEnvironment.FirmwareVersion == BKUFirmwareVersion.NEW))
                {
                    loader.ConfirmConfiguration(option);
                }
            }
        }

        /// <summary>
        /// Добавляет в строку лога новую строку
        /// </summary>
        /// <param name="message">Сообщение</param>
        private void AddLog(string message)
        {
            // A newline is added only between entries, so the log never starts with an empty line.
            if (Log.Length > 0) { Log += Environment.NewLine; }
            Log += DateTime.Now.ToString("HH:mm:ss ") + message;
        }

        /// <summary>
        /// Отображает карту выполнения задания - карта шагов заполнения таблиц и результат верификации
        /// </summary>
        private void AddExecutionStepMessage(ConfigurationLoaderProgress progress)
        {
            // GetBKU is expected to resolve every reported address; the result is used without a
            // null check.
            var bku = Configuration.GetBKU(progress.Address);
            var function = progress.Function == ConfigurationLoaderFunctions.LOAD ? "Запись" : "Проверка";
            var deviceName = $"{bku.Type.Name} {bku.Number} {Enum.GetName(typeof(BKUMode), bku.Mode).ToLower()}";
            AddLog($"{deviceName} {function} таблицы {progress.Table}");
        }
    }
}
