/*
 * Drives firmware and XML transfers to a device over Modbus for a WPF view. The user picks a file;
 * its size is checked and it is kept in FirmwareInfo. The bytes then go to FirmwareLoader with a
 * load address, device address, progress reporter and cancellation token, or XMLreader is asked to
 * read from the device instead. All operations share one Executing flag and one
 * CancellationTokenSource, so one transfer runs at a time and a single command either starts or
 * cancels it. Progress reports update ProgressReport and the timestamped Log, and each run ends
 * with a log line chosen from the task's final state.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;

namespace ConfiguratorBKU3200D.ViewModels
{
    internal class FirmwareLoaderViewModel : NotifyPropertyChanged
    {
        /// <summary>
        /// Button captions returned by NameActionType: the first while idle, the second while an
        /// operation runs.
        /// </summary>
        const string startLoadOperation = "Загрузить";
        const string cancelLoadOperation = "Отмена";
        /// <summary>
        /// Largest accepted file size in bytes. OpenFirmware and OpenXML throw an IOException
        /// before reading anything larger, and their catch blocks turn it into an error dialog.
        /// </summary>
        const long firmwareSizeLimit = 917504L;

        protected FirmwareLoader loader = new FirmwareLoader();
        protected XMLreader Reader = new XMLreader();
        protected IConfigurationSetting settings;
        protected IProgress<ProgressResport> progress;
        /// <summary>
        /// Each start method creates a fresh source, and the cancel methods clear it after calling
        /// Cancel. The running operation keeps the token it was given, so nulling the field does
        /// not undo the cancellation.
        /// </summary>
        protected CancellationTokenSource tokenSource;

        public ICommand StartLoadFirmwareXMLCommand { get; protected set; }
        public ICommand OpenFirmwareFileXMLCommand { get; protected set; }
        public ICommand StartLoadFirmwareCommand { get; protected set; }
        public ICommand OpenFirmwareFileCommand { get; protected set; }
        public ICommand ClearLogCommand { get; protected set; }
        public ICommand ReadBKU_XMLCommand { get; protected set; }
      
        /// <summary>
        /// Must be assigned before any start method runs, since each one reads Modbus.IsOpen as its
        /// first step.
        /// </summary>
        public IModbus Modbus { get; set; }

        protected ProgressResport progressReport = new ProgressResport(0, 0);
        public ProgressResport ProgressReport
        {
            get
            {
                return this.progressReport;
            }
            protected set
            {
                this.progressReport = value;
                OnPropertyChanged("ProgressReport");
            }
        }

        protected string log = string.Empty;
        public string Log
        {
            get
            {
                return this.log;
            }
            protected set
            {
                this.log = value;
                OnPropertyChanged("Log");
            }
        }

        private FirmwareData firmwareInfo;
        public FirmwareData FirmwareInfo
        {
            get { return firmwareInfo; }
            private set
            {
                this.firmwareInfo = value;
                OnPropertyChanged("FirmwareInfo");
            }
        }

        private bool executing;
        /// <summary>
        /// Set only by the start methods around an operation. Its setter also raises
        /// NameActionType, so the button caption flips between start and cancel.
        /// </summary>
        public bool Executing
        {
            get
            {
                return this.executing;
            }
            private set
            {
                this.executing = value;
                OnPropertyChanged("Executing");
                OnPropertyChanged("NameActionType");
            }
        }

        public string NameActionType
        {
            get
            {
                if (!this.Executing)
                    return FirmwareLoaderViewModel.startLoadOperation;
                else
                    return FirmwareLoaderViewModel.cancelLoadOperation;
            }
        }

        /// <summary>
        /// Cast to byte when passed to the loader or reader; in the default unchecked context a
        /// value such as 257 becomes 1.
        /// </summary>
        public int DeviceAddress { get; set; } = 1;

        /// <summary>
        /// Настройки приложения.
        /// </summary>
        public IBKUEnvironment BKUEnvironment { get; set; } = new BKUEnvironment();

        public FirmwareLoaderViewModel(IConfigurationSetting settings)
        {
            this.settings = settings;
            // Progress<T> runs this callback on the synchronization context captured here, so when
            // the view model is built on the UI thread, Log and ProgressReport change there.
            // Messages equal to string.Empty are not logged, but every report replaces
            // ProgressReport.
            this.progress = new Progress<ProgressResport>(o =>
                    {
                        if (o.Message != string.Empty)
                        {
                            AddLog(o.Message);
                        }
                        ProgressReport = o;
                    }
                );
            this.ClearLogCommand = new RelayCommand(o => this.ClearLog(), null);
            this.OpenFirmwareFileCommand = new RelayCommand(o => this.OpenFirmware(), null);
            // One command both starts and cancels: while Executing is set, it asks to cancel the
            // running load instead of starting another.
            this.StartLoadFirmwareCommand = new RelayCommand(o =>
            {
                if (this.Executing)
                {
                    this.CancelLoad();
                }
                else
                {
                    StartLoad();
                }
            }, null);

            // Same toggle as the load command, but for a device read. Because Executing is shared,
            // pressing it during a load offers to cancel that load.
            this.ReadBKU_XMLCommand = new RelayCommand(o =>
            {
                if (this.Executing)
                {
                    this.CancelReadXML();
                }
                else
                {
                    StartReadXML();
                }
            }, null);         
        }

        public async void OpenFirmware()
        {
            try
            {
                string firmwareFileName = string.Empty;
                // Nothing happens if the user dismisses the dialog.
                if (CommonFunction.RequestOpenFile("bin files (*.bin)|*.bin", out firmwareFileName))
                {
                    // Size check, reading and validation run on a thread-pool thread. Any
                    // exception there, including the size IOException, is rethrown at this await
                    // and handled by the catch below.
                    FirmwareData firmware = await Task.Run(() =>
                    {
                        FileInfo file = new FileInfo(firmwareFileName);
                        if (file.Length > firmwareSizeLimit)
                        {
                            throw new IOException("Превышен лимит максимального размера прошивки.");
                        }
                        byte[] firmwareData = File.ReadAllBytes(firmwareFileName);
                        return FirmwareValidator.Validate(firmwareData, this.settings.DeviceTypes);
                    });
                    // The file name is set after validation, so the validator works only from the
                    // bytes and the device type list.
                    firmware.FileName = firmwareFileName;
                    FirmwareInfo = firmware;

                    // Joins the names of configured device types whose firmware Id matches the
                    // loaded file's Id, e.g. two matches give "A,B". With no match the list is
                    // empty, but the file is still accepted.
                    string devices = string.Join(",", this.settings.DeviceTypes
                        .Where(t => t.FirmwareInfo != null && t.FirmwareInfo.Id == FirmwareInfo.Info.Id)
                        .Select(t => t.Name));

                    string fwInfo = "Прошивка версии " + FirmwareInfo.Version + " для устройств " + devices + ", " +
                        string.Format("размер {0} байт, расположение {1}", FirmwareInfo.Data.Length, firmwareFileName);
                    AddLog(fwInfo);
                }
            }
            catch (Exception ex)
            {
                // Clearing the selection on any failure makes StartLoad refuse to run until a file
                // opens successfully.
                FirmwareInfo = null;
                MessageBoxWindow.Show("Открытие файла прошивки", $"Ошибка открытия файла прошивки ({ex.Message})", MessageBoxButton.OK);
                return;
            }
        }

        /// <summary>
        /// Opens an XML file with the same size limit but reads it on the calling thread. The raw
        /// bytes are stored without validation, so FirmwareInfo carries only Data and FileName.
        /// </summary>
        public async void OpenXML()
        
        {
            try
            {
                string firmwareFileName = string.Empty;
                if (CommonFunction.RequestOpenFile("XML files (*.XML)|*.XML", out firmwareFileName))
                {
                    FileInfo file = new FileInfo(firmwareFileName);
                    if (file.Length > firmwareSizeLimit)
                    {
                        throw new IOException("Превышен лимит максимального размера прошивки.");
                    }
                    byte[] firmwareData = File.ReadAllBytes(firmwareFileName);


                    // The field is filled first and then assigned through the property, so the
                    // FirmwareInfo change notification is raised.
                    firmwareInfo = new FirmwareData();
                    firmwareInfo.Data = firmwareData;
                    firmwareInfo.FileName = firmwareFileName;
                    this.FirmwareInfo = firmwareInfo;

                    string fwInfo = $"Прошивка версии {FirmwareInfo.Version} для устройств {1}, "+
                    $"размер {FirmwareInfo.Data.Length} байт, расположение {firmwareFileName}";

                    AddLog(fwInfo);
                }
            }
            catch (Exception ex)
            {
                this.FirmwareInfo = null;
                MessageBoxWindow.Show("Открытие файла прошивки", $"Ошибка открытия файла прошивки ({ex.Message})", MessageBoxButton.OK);
            }
        }


        /// <summary>
        /// Guards run in order: a closed connection, no selected file, then an operation already
        /// running. Each shows a dialog and re-raises NameActionType without changing state.
        /// </summary>
        public async void StartLoad()
        {
            if (!Modbus.IsOpen)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Нет соединения", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            if (FirmwareInfo == null)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Выберете файл прошивки!", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            if (Executing)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Загрузка прошивки уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            Task task = null;
            try
            {
                // From here on, the toggle command routes to CancelLoad instead of starting
                // another load.
                this.Executing = true;
                this.tokenSource = new CancellationTokenSource();
                // The load writes the bytes of the last opened file to
                // BKUEnvironment.FirmwareLoadAddress.
                task = loader.LoadAsync(new FirmwareLoaderOption
                {
                    LoadAddress = BKUEnvironment.FirmwareLoadAddress,
                    Data = firmwareInfo.Data,
                    DeviceAddress = (byte)DeviceAddress,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token,
                });
                // A cancelled or faulted task throws here. The exception is swallowed because the
                // finally block reports the outcome from the task's own state.
                await task;
            }
            catch (Exception)
            {
                //ignore
            }
            finally
            {
                // If LoadAsync throws before returning a task, task stays null and no outcome line
                // is logged. IsCompleted is also true for faulted and cancelled tasks, so those
                // cases are checked first and the last branch means success.
                if (task != null)
                {
                    if (task.IsFaulted)
                    {
                        // The task's AggregateException wraps the loader's error, and its first
                        // inner exception supplies the message.
                        AddLog(string.Format("Загрузка прошивки на устройство {0} завершена с ошибкой ({1})", DeviceAddress, task.Exception?.InnerException?.Message));
                    }
                    else if (task.IsCanceled)
                        AddLog("Загрузка прошивки прервана пользователем.");
                    else if (task.IsCompleted)
                        AddLog(string.Format("Загрузка прошивки на устройство {0} успешно завершена.", DeviceAddress));

                }
                // Runs on every path, so even after a failure the caption returns to start and
                // ProgressReport is reset to a new report built from (0, 0).
                this.Executing = false;
                ProgressReport = new ProgressResport(0, 0);
            }
        }

        /// <summary>
        /// Same guards, flow and outcome logging as StartLoad, but writes the selected bytes to
        /// BKUEnvironment.XMLLoadAddress.
        /// </summary>
        public async void StartLoadXML()
        {
            if (!Modbus.IsOpen)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Нет соединения", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            if (FirmwareInfo == null)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Выберете файл прошивки!", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            if (Executing)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Загрузка прошивки уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            Task task = null;
            try
            {
                this.Executing = true;
                this.tokenSource = new CancellationTokenSource();
                task = loader.LoadAsync(new FirmwareLoaderOption
                {
                    LoadAddress = BKUEnvironment.XMLLoadAddress,
                    Data = firmwareInfo.Data,
                    DeviceAddress = (byte)DeviceAddress,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token,
                });
                await task;
            }
            catch (Exception)
            {
                //ignore
            }
            finally
            {
                if (task != null)
                {
                    if (task.IsFaulted)
                    {
                        AddLog(string.Format("Загрузка прошивки на устройство {0} завершена с ошибкой ({1})", DeviceAddress, task.Exception?.InnerException?.Message));
                    }
                    else if (task.IsCanceled)
                        AddLog("Загрузка прошивки прервана пользователем.");
                    else if (task.IsCompleted)
                        AddLog(string.Format("Загрузка прошивки на устройство {0} успешно завершена.", DeviceAddress));
                }
                this.Executing = false;
                ProgressReport = new ProgressResport(0, 0);
            }
        }

        /// <summary>
        /// Reads from the device rather than writing, so no selected file is needed; only the
        /// connection and the Executing flag are checked. Its outcome is shown through progress
        /// reports and the final log line.
        /// </summary>
        public async void StartReadXML()
        {

            if (!Modbus.IsOpen)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Нет соединения", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }

            if (Executing)
            {
                MessageBoxWindow.Show("Загрузка прошивки", $"Загрузка прошивки уже выполняется!", MessageBoxButton.OK);
                OnPropertyChanged("NameActionType");
                return;
            }
            Task task = null;

            try
            {
                this.Executing = true;
                this.tokenSource = new CancellationTokenSource();
                // The read targets BKUEnvironment.ReadXMLMBAdressCond on the chosen device
                // address.
                task = Reader.XMLreaderAsync(new XMLreaderOptions
                {
                    ReadInfoXMLMBAdres = BKUEnvironment.ReadXMLMBAdressCond,
                    DeviceAddress = (byte)DeviceAddress,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token,
                });
                await task;
            }
            catch (Exception)
            {
                //ignore
            }
            finally
            {
                if (task != null)
                {
                    if (task.IsFaulted)
                    {
                        AddLog(string.Format("Загрузка прошивки на устройство {0} завершена с ошибкой ({1})", DeviceAddress, task.Exception?.InnerException?.Message));
                    }
                    else if (task.IsCanceled)
                        AddLog("Загрузка прошивки прервана пользователем.");
                    else if (task.IsCompleted)
                        AddLog(string.Format("Загрузка прошивки на устройство {0} успешно завершена.", DeviceAddress));

                }
                this.Executing = false;
                ProgressReport = new ProgressResport(0, 0);
            }
        }

        /// <summary>
        /// Returns true when nothing is running, or when the user confirms and the token is
        /// signalled. Returns false when the user declines, leaving the operation running. A
        /// cancelled operation still finishes on its own, and its finally block clears Executing.
        /// </summary>
        public bool CancelLoad()
        {
            if (!this.Executing)
                return true;
            MessageBoxResult dialogReuslt = MessageBoxWindow.Show("Загрузка прошивки", "Прервать загрузку прошивки?", MessageBoxButton.YesNo);
            if (dialogReuslt == MessageBoxResult.Yes)
            {
                this.tokenSource?.Cancel();
                this.tokenSource = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same confirmation and cancellation as CancelLoad. All three cancel methods act on the
        /// shared token source, so any of them stops whichever operation is running.
        /// </summary>
        public bool CancelLoadXML()
        {
            if (!this.Executing)
                return true;
            MessageBoxResult dialogReuslt = MessageBoxWindow.Show("Загрузка прошивки", "Прервать загрузку прошивки?", MessageBoxButton.YesNo);
            if (dialogReuslt == MessageBoxResult.Yes)
            {
                this.tokenSource?.Cancel();
                this.tokenSource = null;
                return true;
            }
            return false;
        }

        public bool CancelReadXML()
        {
            if (!this.Executing)
                return true;
            MessageBoxResult dialogReuslt = MessageBoxWindow.Show("Загрузка прошивки", "Прервать загрузку прошивки?", MessageBoxButton.YesNo);
            if (dialogReuslt == MessageBoxResult.Yes)
            {
                this.tokenSource?.Cancel();
                this.tokenSource = null;
                return true;
            }
            return false;
        }

        void ClearLog()
        {
            Log = string.Empty;
        }
        /// <summary>
        /// Each entry starts on a new line with a 24-hour time stamp, e.g. "\n14:05:09 message", so
        /// the log text begins with a line break. The whole string is replaced each time, which
        /// raises a Log change.
        /// </summary>
        void AddLog(string message)
        {
            Log += "\n"+ DateTime.Now.ToString("HH:mm:ss ")+message;
        }
    }
}
