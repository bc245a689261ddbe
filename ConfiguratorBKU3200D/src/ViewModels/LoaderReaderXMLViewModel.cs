/*
 * Drives a window that uploads a firmware image or an XML configuration file to a device over
 * Modbus, reads the configuration back, and logs each step with a timestamp. A file is opened into
 * the shared FirmwareInfo. One of three commands then starts the matching async operation, and the
 * same command cancels it while it runs. The Loading and Reading flags, a single
 * CancellationTokenSource and the button-enable properties are shared by all operations and decide
 * which one may start. Progress from the loader and the reader comes back through one IProgress
 * object, which updates ProgressReport and the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using Microsoft.Win32;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Dialogs;

namespace ConfiguratorBKU3200D.ViewModels
{
    /// <summary>
    /// Each bindable property raises PropertyChanged through the base class with its own name as a
    /// string. Renaming a property therefore also needs that string changed, or the bound view
    /// stops updating.
    /// </summary>
    class LoaderReaderXMLViewModel : NotifyPropertyChanged
    {
        #region Properties
        /// <summary>
        /// Возвращает или задает команду загрузки файла конфигурации
        /// </summary>
        public ICommand StartLoadFirmwareXMLCommand { get; protected set; }
        /// <summary>
        /// Возвращает или задает команду открытия файла конфигурации
        /// </summary>
        public ICommand Open1FirmwareFileXMLCommand { get; protected set; }
        /// <summary>
        /// Возвращает или задает команду старта загрузки
        /// </summary>
        public ICommand StartLoadFirmwareCommand { get; protected set; }
        /// <summary>
        /// Возвращает или задает команду открытия файла прошивки
        /// </summary>
        public ICommand OpenFirmwareFileCommand { get; protected set; }
        /// <summary>    
        /// Возвращает или задает команду очистки лога
        /// </summary>    
        public ICommand ClearLogCommand { get; protected set; }
        /// <summary>
        /// Возвращает или задает команду чтенияя XML
        /// </summary>
        public ICommand ReadBKU_XMLCommand { get; protected set; }

        /// <summary>
        /// Возвращает или задает интерфейс Modbus
        /// </summary>
        public IModbus Modbus { get; set; }
        /// <summary>
        /// Возвращает или задает конфигурацию устройства
        /// </summary>
        public IBKUEnvironment BKUEnvironment { get; set; } = new BKUEnvironment();
        /// <summary>
        /// Возвращает или задает адрес устройства по шине Modbus
        /// </summary>
        public int DeviceAddress { get; set; } = 1;
        /// <summary>
        /// Возвращает или задает флаг доступности кнопки выбора файла
        /// </summary>
        public bool ChoseXMLfileButtonIsEnabled
        {
            get { return choseXMLfileButtonIsEnabled; }
            set
            {
                choseXMLfileButtonIsEnabled = value;
                OnPropertyChanged("ChoseXMLfileButtonIsEnabled");
            }
        }
        /// <summary>
        /// Возвращает или задает флаг доступности кнопки загрузки
        /// </summary>
        public bool StartLoadButtonIsEnabled
        {
            get { return startLoadButtonIsEnabled; }
            set
            {
                startLoadButtonIsEnabled = value;
                OnPropertyChanged("StartLoadButtonIsEnabled");
            }
        }
        /// <summary>
        /// Возвращает или задает флаг доступности кнопки чтения
        /// </summary>
        public bool StartReadButonIsEnabled
        {
            get { return startReadButonIsEnabled; }
            set
            {
                startReadButonIsEnabled = value;
                OnPropertyChanged("StartReadButonIsEnabled");
            }
        }
        /// <summary>
        /// Возвращает прогресс текущей команды чтения
        /// </summary>
        public ProgressResport ProgressReport
        {
            get
            {
                return progressReport;
            }
            protected set
            {
                progressReport = value;
                OnPropertyChanged("ProgressReport");
            }
        }
        /// <summary>
        /// Возвращает прогресс текущей загрузки или отправки
        /// </summary>
        public ProgressResport ProgressLoading
        {
            get
            {
                return progressLoading;
            }
            protected set
            {
                progressLoading = value;
                OnPropertyChanged("ProgressLoading");
            }
        }
        /// <summary>
        /// Возвращает лог 
        /// </summary>
        public string Log
        {
            get
            {
                return log;
            }
            protected set
            {
                log = value;
                OnPropertyChanged("Log");
            }
        }        
        /// <summary>
        /// Возвращает информацию о загружаемой прошивке
        /// </summary>
        public FirmwareData FirmwareInfo
        {
            get
            {
                return firmwareInfo;
            }
            private set
            {
                firmwareInfo = value;
                OnPropertyChanged("FirmwareInfo");
            }
        }
        /// <summary>
        /// Возвращает признак выполнения загрузки
        /// </summary>
        public bool Loading
        {
            get
            {
                return loading;
            }
            private set
            {
                loading = value;
                OnPropertyChanged("Loading");
                // StartLoadButonText is computed from Loading, so it has to be announced here as
                // well; otherwise the button caption would not switch between start and cancel.
                OnPropertyChanged("StartLoadButonText");
            }
        }
        /// <summary>
        /// Возвращает надпись кнопки старта загрузки
        /// </summary>
        public string StartLoadButonText
        {
            get
            {
                // Shows the cancel caption while an upload runs, because the same command then
                // cancels instead of starting.
                return Loading ? cancelLoadOperation : startLoadOperation;
            }
        }
        /// <summary>
        /// Возвращает признак выполнения чтения
        /// </summary>
        public bool Reading
        {
            get
            {
                return reading;
            }
            private set
            {
                reading = value;
                OnPropertyChanged("Reading");
                // StartReadButonText depends on this flag, so it is re-announced with it, as
                // Loading does for the load caption.
                OnPropertyChanged("StartReadButonText");
            }
        }
        /// <summary>
        /// Возвращает надпись кнопки старта чтения
        /// </summary>
        public string StartReadButonText
        {
            get
            {
                return Reading ? cancelReadOperation : startReadOperation;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Открыть файл прошивки
        /// </summary>
        public async void OpenFirmware()
        {
            try
            {
                string firmwareFileName = string.Empty;
                // If the dialog is cancelled nothing changes, and the previously opened file stays
                // in FirmwareInfo.
                if (CommonFunction.RequestOpenFile("bin files (*.bin)|*.bin", out firmwareFileName))
                {
                    // The size check, read and validation run on a worker thread; any exception
                    // they throw comes back through the await and lands in the catch below.
                    var firmware = await Task.Run(() =>
                    {
                        var fileInfo = new FileInfo(firmwareFileName);
                        // Files over MAXIMUM_BKU_MEMORY_SIZE are rejected before reading: a
                        // 917505-byte file throws here, while a 917504-byte one is read.
                        if (fileInfo.Length > MAXIMUM_BKU_MEMORY_SIZE)
                        {
                            throw new IOException("Превышен лимит максимального размера прошивки.");
                        }
                        byte[] data = File.ReadAllBytes(firmwareFileName);
                        // The validator checks the bytes against the configured device types and
                        // returns a FirmwareData whose Info identifies the firmware; StartLoad
                        // relies on that Info being set.
                        return FirmwareValidator.Validate(data, settings.DeviceTypes);
                    });
                    // These lines run on the caller's context after the await, so when the command
                    // is invoked from the UI thread the bound FirmwareInfo is updated there.
                    firmware.FileName = firmwareFileName;
                    FirmwareInfo = firmware;
                    // Joins, comma separated, the names of every configured device type whose
                    // firmware Id equals the opened firmware's Id; with no match the string is
                    // empty.
                    string modifications = string.Join(",", from t in settings.DeviceTypes where t.FirmwareInfo != null && t.FirmwareInfo.Id == FirmwareInfo.Info.Id select t.Name);
                    AddLog("Прошивка версии " + FirmwareInfo.Version + " для устройств " + modifications + ", " +
                          string.Format("размер {0} байт, расположение {1}", FirmwareInfo.Data.Length, firmwareFileName));
                }
            }
            catch (Exception e)
            {
                // Any failure, including a rejected size or a validation error, clears the shared
                // FirmwareInfo, so neither upload's file check passes until a file is opened
                // again.
                FirmwareInfo = null;
                MessageBoxWindow.Show("Открытие файла прошивки", "Ошибка открытия файла прошивки (" + e.Message + ")", MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Запускает процесс загрузки прошивки
        /// </summary>
        public async void StartLoad()   
        {
            // Each guard re-raises StartLoadButonText before returning, so the bound caption is
            // refreshed from the unchanged Loading flag.
            if (!Modbus.IsOpen)
            {
                MessageBoxWindow.Show("Загрузка прошивки", "Нет соединения", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }
            // FirmwareInfo is shared with OpenXML; only a validated firmware has Info.
            if (FirmwareInfo?.Info == null)
            {
                MessageBoxWindow.Show("Загрузка прошивки", "Выберете файл прошивки!", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }
            if (Loading)
            {
                MessageBoxWindow.Show("Загрузка прошивки", "Загрузка прошивки уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }
            if (Reading)
            {
                MessageBoxWindow.Show("Загрузка прошивки", "Чтение файла конфигурации уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }

            // Declared outside the try so the finally can read its final status. It stays null if
            // LoadAsync throws before returning a task, and then no result line is logged.
            Task task = null;
            try
            {
                ChoseXMLfileButtonIsEnabled = false;
                Loading = true;
                // A new token source is created for each run. CancelLoad and CancelLoadXML cancel
                // whichever source is current, because all operations share this field.
                tokenSource = new System.Threading.CancellationTokenSource();
                // Firmware goes to the environment's FirmwareLoadAddress. DeviceAddress is
                // narrowed to a byte, so it must lie in 0–255. Progress reports flow to the
                // callback set up in the constructor.
                task = loader.LoadAsync(new FirmwareLoaderOption()
                {
                    LoadAddress = BKUEnvironment.FirmwareLoadAddress,
                    Data = firmwareInfo.Data,
                    DeviceAddress = (byte)DeviceAddress,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token
                });
                // A faulted or cancelled task rethrows here; the catch swallows it, and the
                // finally reports the outcome from the task's own status.
                await task;
            }
            catch
            {
                ChoseXMLfileButtonIsEnabled = true;
            }
            finally
            {
                if (task != null)
                {
                    // Order matters: IsCompleted is also true for faulted and cancelled tasks, so
                    // it is checked last and then means the upload ran to completion.
                    if (task.IsFaulted)
                    {
                        // Task.Exception wraps the failure in an AggregateException, so the
                        // message shown is that of its first inner exception.
                        AddLog(String.Format("Загрузка прошивки на устройство {0} завершена с ошибкой ({1})", DeviceAddress, task.Exception?.InnerException?.Message));
                    }
                    else if (task.IsCanceled)
                    {
                        AddLog("Загрузка прошивки прервана пользователем.");
                    }
                    else if (task.IsCompleted)
                    {
                        AddLog(String.Format("Загрузка прошивки на устройство {0} успешно завершена.", DeviceAddress));
                    }
                }
                // Runs on every outcome, returning the flag and button state to idle and resetting
                // the displayed progress to zero.
                Loading = false;
                ChoseXMLfileButtonIsEnabled = true;
                ProgressReport = new ProgressResport(0, 0);
            }
        }
        /// <summary>
        /// Открыть файл конфигурации
        /// </summary>
        public async void OpenXML()
        {
            try
            {
                string xmlFileName = string.Empty;
                // The XML file is read synchronously on the calling thread, unlike the firmware
                // path; the same size limit applies.
                if (CommonFunction.RequestOpenFile("XML files (*.XML)|*.XML", out xmlFileName))
                {
                    var fileInfo = new FileInfo(xmlFileName);
                    if (fileInfo.Length > MAXIMUM_BKU_MEMORY_SIZE)
                    {
                        throw new IOException("Превышен лимит максимального размера прошивки.");
                    }
                    byte[] data = File.ReadAllBytes(xmlFileName);
                    // The new FirmwareData has no Info. StartLoadXML requires Info to be null and
                    // StartLoad requires it to be non-null, which is how the two uploads tell an
                    // XML file from a firmware image.
                    firmwareInfo = new FirmwareData();
                    firmwareInfo.Data = data;
                    // Goes through the getter, which already returns the new object because the
                    // field was assigned directly; the property setter on the next line then
                    // raises PropertyChanged once.
                    FirmwareInfo.FileName = xmlFileName;
                    FirmwareInfo = firmwareInfo;

                    AddLog("Конфигурационый файл для устройств " + string.Format("{0}, ", DeviceAddress) +
                          string.Format("размер {0} байт, расположение {1}", FirmwareInfo.Data.Length, xmlFileName));
                    // The upload and read buttons stay disabled from construction until an XML
                    // file has been opened successfully.
                    StartLoadButtonIsEnabled = true;
                    StartReadButonIsEnabled = true;
                }
            }
            catch (Exception e)
            {
                // On failure FirmwareInfo is cleared, but the upload and read buttons keep their
                // previous state.
                FirmwareInfo = null;
                MessageBoxWindow.Show("Открытие файла конфигурации", "Ошибка открытия файла конфигурации (" + e.Message + ")", MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Запускает процесс загрузки Файла Конифгурации XML
        /// </summary>
        public async void StartLoadXML()
        {
            if (!Modbus.IsOpen)
            {
                MessageBoxWindow.Show("Загрузка файла конфигурации", "Нет соединения", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }
            // Rejects both a missing file and a validated firmware image (Info set), so only a
            // file opened through OpenXML is sent.
            if (FirmwareInfo == null || FirmwareInfo.Info != null)
            {
                MessageBoxWindow.Show("Загрузка файла конфигурации", "Выберете файл конфигурации", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }
            if (Loading)
            {
                MessageBoxWindow.Show("Загрузка файла конфигурации", "Загрузка файла конфигурации уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }
            // A cancelled read-back re-enables this button before its task has ended.
            if (Reading)
            {
                MessageBoxWindow.Show("Загрузка файла конфигурации", "Чтение файла конфигурации уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("StartLoadButonText");
                return;
            }

            Task task = null;
            try
            {
                ChoseXMLfileButtonIsEnabled = false;
                // The read button is disabled for the run so a read-back cannot be started from it
                // during the upload; the catch and finally re-enable it.
                StartReadButonIsEnabled = false;
                Loading = true;
                tokenSource = new System.Threading.CancellationTokenSource();
                // Uses the same loader as the firmware upload, but the data goes to the
                // environment's XMLLoadAddress.
                task = loader.LoadAsync(new FirmwareLoaderOption()
                {
                    LoadAddress = BKUEnvironment.XMLLoadAddress,
                    Data = firmwareInfo.Data,
                    DeviceAddress = (byte)DeviceAddress,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token
                });
                await task;
            }
            catch
            {
                ChoseXMLfileButtonIsEnabled = true;
                StartReadButonIsEnabled = true;
            }
            finally
            {
                if (task != null)
                {
                    if (task.IsFaulted)
                    {
                        AddLog(String.Format("Загрузка файла конфигурации на устройство {0} завершена с ошибкой ({1})", DeviceAddress, task.Exception?.InnerException?.Message));
                    }
                    else if (task.IsCanceled)
                    {
                        AddLog("Загрузка файла конфигурации прервана пользователем.");
                    }
                    else if (task.IsCompleted)
                    {
                        AddLog(String.Format("Загрузка файла конфигурации на устройство {0} успешно завершена.", DeviceAddress));
                    }
                }
                // Reset unconditionally, so after a cancel the buttons already re-enabled by
                // CancelLoadXML simply stay enabled.
                Loading = false;
                ChoseXMLfileButtonIsEnabled = true;
                StartReadButonIsEnabled = true;
                ProgressReport = new ProgressResport(0, 0);
            }
        }
        /// <summary>
        /// Чтение XML файла
        /// </summary>
        public async void StartReadXML()
        {
            if (!Modbus.IsOpen)
            {
                MessageBoxWindow.Show("Чтение файла конфигурации", "Нет соединения", MessageBoxButton.OK);
                OnPropertyChanged("StartReadButonText");
                return;
            }
            if (Reading)
            {
                MessageBoxWindow.Show("Чтение файла конфигурации", "Чтение файла конфигурации уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("StartReadButonText");
                return;
            }
            // Neither upload disables this button for its whole run: a cancelled one re-enables it
            // at once, and the firmware upload never disables it.
            if (Loading)
            {
                MessageBoxWindow.Show("Чтение файла конфигурации", "Загрузка уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("StartReadButonText");
                return;
            }

            Task task = null;
            try
            {
                ChoseXMLfileButtonIsEnabled = false;
                // The upload button is disabled for the read; the finally turns it back on whether
                // or not an XML file was opened before.
                StartLoadButtonIsEnabled = false;
                Reading = true;
                tokenSource = new System.Threading.CancellationTokenSource();
                // The reader starts from the environment's ReadXMLMBAdressCond address and shares
                // the progress callback and token source with the uploads.
                task = Reader.XMLreaderAsync(new XMLreaderOptions()
                {
                    ReadInfoXMLMBAdres = BKUEnvironment.ReadXMLMBAdressCond,
                    DeviceAddress = (byte)DeviceAddress,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token
                });
                await task;
            }
            catch
            {
                ChoseXMLfileButtonIsEnabled = true;
                StartLoadButtonIsEnabled = true;
            }
            finally
            {
                if (task != null)
                {
                    if (task.IsFaulted)
                    {
                        AddLog(String.Format("Чтение файла конфигурации с устройства {0} завершено с ошибкой ({1})", DeviceAddress, task.Exception?.InnerException?.Message));
                    }
                    else if (task.IsCanceled)
                    {
                        AddLog("Чтение файла конфигурации прервано пользователем.");
                    }
                    else if (task.IsCompleted)
                    {
                        AddLog(String.Format("Чтение файла конфигурации с устройства {0} успешно завершено.", DeviceAddress));
                    }
                }
                Reading = false;
                ChoseXMLfileButtonIsEnabled = true;
                StartLoadButtonIsEnabled = true;
                ProgressReport = new ProgressResport(0, 0);
            }
        }
        /// <summary>
        /// Процесс отмены загрузки
        /// </summary>
        public bool CancelLoad()
        {
            // Returns true when nothing is running or the user confirmed, and false when the user
            // declined; the Loading flag itself is cleared only when the upload's task ends.
            if (!Loading)
            {
                return true;
            }
            if (MessageBoxWindow.Show("Загрузка прошивки", "Прервать загрузку прошивки?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The field is cleared after cancelling, so a second confirmation before the task
                // ends finds no source and cancels nothing further.
                tokenSource?.Cancel();
                tokenSource = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Процесс отмены загрузки XML
        /// </summary>
        public bool CancelLoadXML()
        {
            if (!Loading)
            {
                return true;
            }
            if (MessageBoxWindow.Show("Загрузка файла XML", "Прервать загрузку?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Buttons are re-enabled at once rather than when the task finishes; the Loading
                // and Reading guards in the start methods cover the gap.
                ChoseXMLfileButtonIsEnabled = true;
                StartReadButonIsEnabled = true;
                tokenSource?.Cancel();
                tokenSource = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Процесс отмены чтения XML
        /// </summary>
        public bool CancelReadXML()
        {
            if (!Reading)
            {
                return true;
            }
            if (MessageBoxWindow.Show("Чтение XML файла с БКУ", "Прервать чтение?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Reading stays true until the read task actually ends, so the upload button
                // enabled here is still refused by StartLoadXML's Reading guard.
                ChoseXMLfileButtonIsEnabled = true;
                StartLoadButtonIsEnabled = true;
                tokenSource?.Cancel();
                tokenSource = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Добаляет сообщение в лог
        /// </summary>
        /// <param name="message">Сообщение</param>
        private void AddLog(string message)
        {
            // Every entry starts on a new line with an HH:mm:ss stamp. An empty log therefore gets
            // a leading newline followed by, for example, "14:05:09 text".
            Log = Log + "\n" + DateTime.Now.ToString("HH:mm:ss ") + message;
        }
        /// <summary>
        /// Очищает лог
        /// </summary>
        private void ClearLog()
        {
            Log = string.Empty;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Максимальный размер загружаемого файла в байтах
        /// </summary>
        private const long MAXIMUM_BKU_MEMORY_SIZE = 917504;
        /// <summary>
        /// Алиас на начало загрузки
        /// </summary>
        private const string startLoadOperation = "Загрузить XML файл";
        /// <summary>
        /// Алиас на отмену загрузки
        /// </summary>
        private const string cancelLoadOperation = "Отмена";
        /// <summary>
        /// Лоад и ридер
        /// </summary>
        protected FirmwareLoader loader = new FirmwareLoader();
        /// <summary>
        /// One loader serves both uploads and one reader serves the read-back; both live as long as
        /// this view model.
        /// </summary>
        protected XMLreader Reader = new XMLreader();
        /// <summary>
        /// Настройки конфигурации
        /// </summary>
        protected IConfigurationSetting settings;        
        /// <summary>
        /// Объект отчета о прогрессе
        /// </summary>        
        protected IProgress<ProgressResport> progress;        
        /// <summary>    
        /// Объект для отмены загрузки прошивки
        /// </summary>        
        protected System.Threading.CancellationTokenSource tokenSource;        
        /// <summary>    
        /// Лог    
        /// </summary>
        protected string log = string.Empty;        
        /// <summary>    
        /// Информация о загружаемой прошивке    
        /// </summary>    
        private FirmwareData firmwareInfo;        
        /// <summary>    
        /// Флаг доступности кнопки выбора файла    
        /// </summary>    
        protected bool choseXMLfileButtonIsEnabled;        
        /// <summary>    
        /// Прогресс команды    
        /// </summary>    
        protected ProgressResport progressReport = new ProgressResport(0, 0);        
        /// <summary>    
        /// Прогресс загрузки
        /// </summary>    
        protected ProgressResport progressLoading = new ProgressResport(0, 0);
        /// <summary> 
        /// Флаг доступности кнопки загрузки
        /// </summary> 
        protected bool startLoadButtonIsEnabled;
        /// <summary> 
        /// Флаг доступности кнопки чтения
        /// </summary> 
        protected bool startReadButonIsEnabled;

        /// <summary>
        /// Алиас на начало чтения
        /// </summary>
        private const string startReadOperation = "Считать XML файл";
        /// <summary>
        /// Алиас на отмену чтения
        /// </summary>
        private const string cancelReadOperation = "Отмена";        
        /// <summary>
        /// Флаг выполнения загрузки
        /// </summary>
        private bool loading;        
        /// <summary>
        /// Флаг выполнения чтения
        /// </summary>
        private bool reading;
        #endregion

        /// <summary>
        /// settings supplies the device types used to validate firmware and to name the matching
        /// modifications in the log.
        /// </summary>
        public LoaderReaderXMLViewModel(IConfigurationSetting settings)
        {
            ChoseXMLfileButtonIsEnabled = true;
            StartLoadButtonIsEnabled = false;
            StartReadButonIsEnabled = false;
            this.settings = settings;
            // Progress<T> posts each report to the synchronization context current at
            // construction. When this view model is built on the UI thread, the log and
            // ProgressReport are therefore updated there.
            progress = new Progress<ProgressResport>(o =>
            {
                // Reports with an empty message only move the progress; all others are also
                // logged.
                if (o.Message != string.Empty)
                {
                    AddLog(o.Message);
                }
                ProgressReport = o;
            });
            ClearLogCommand = new RelayCommand(o => ClearLog());
            OpenFirmwareFileCommand = new RelayCommand(o => OpenFirmware());
            // Loading is shared by both uploads, so while either one runs this command goes to
            // CancelLoad instead of starting a firmware upload.
            StartLoadFirmwareCommand = new RelayCommand(o =>
            {
                if (!Loading)
                {
                    StartLoad();
                }
                else
                {
                    CancelLoad();
                }
            });
            Open1FirmwareFileXMLCommand = new RelayCommand(o => OpenXML());
            // Same toggle for the XML upload; while a firmware upload runs, it offers
            // CancelLoadXML.
            StartLoadFirmwareXMLCommand = new RelayCommand(o =>
            {
                if (!Loading)
                {
                    StartLoadXML();
                }
                else
                {
                    CancelLoadXML();
                }
            });
            // Toggles on Reading: starts a read-back when idle, and otherwise asks to cancel the
            // running one.
            ReadBKU_XMLCommand = new RelayCommand(o =>
            {
                if (!Reading)
                {
                    StartReadXML();
                }
                else
                {
                    CancelReadXML();
                }
            });
        }
        
    }
}
