/*
 * Drives the main window of the configurator. The constructor reads the device-description and
 * event-description settings through the ConfigurationManager. It then builds the editing child
 * view models, which share one ConfigurationItemEditors and one SyncBuilderContext, and the
 * device-exchange view models, which share one Modbus link and one BKUEnvironment. Creating,
 * loading and saving a configuration go through the manager, and UpdateConfiguration passes the
 * current configuration to the sync context, the editors and the configuration loader. A
 * background loop asks the connected device for its software version and uses the answer to turn
 * event reading and XML loading on or off.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Properties;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Views;

using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ConfiguratorBKU3200D.ViewModels
{
    class MainWindowViewModel : BusyViewModel
    {
        /// <summary>
        /// The editing view models from here down to DelugeVeils get the shared editors and
        /// syncBuilderContext in the constructor. Their BusyStateChanged events all feed
        /// Child_BusyStateChanged.
        /// </summary>
        public BKUsViewModel BKUs { get; protected set; }

        public MasterBKUsViewModel MasterBKUs { get; protected set; }

        public KLsViewModel KLs { get; protected set; }

        public SensorsViewModel Sensors { get; protected set; }

        public AreasViewerViewModel Areas { get; protected set; }

        public ZonesViewModel Zones { get; protected set; }

        public DelugeVeilsViewModel DelugeVeils { get; protected set; }

        public ConfigurationTreeViewModel ConfigurationTree { get; protected set; }

        public EventReaderViewModel EventReader { get; protected set; }

        public StartupViewModel Startup { get; protected set; }

        /// <summary>
        /// ConfigurationLoader, LoaderReaderXML, FirmwareLoader and EventReader all talk to the
        /// device through the same modbus and bkuEnvironment. The SelectedDeviceAddress setter
        /// updates their DeviceAddress.
        /// </summary>
        public ConfigurationLoaderViewModel ConfigurationLoader { get; protected set; }

        public LoaderReaderXMLViewModel LoaderReaderXML { get; protected set; }


        public FirmwareLoaderViewModel FirmwareLoader { get; protected set; }

        public ICommand CreateConfigurationCommand { get; protected set; }

        public ICommand LoadConfigurationCommand { get; protected set; }

        public ICommand SaveConfigurationCommand { get; protected set; }

        public ICommand SaveConfigurationAsCommand { get; protected set; }

        public ICommand SaveConfigurationForARMCommand { get; protected set; }

        public ICommand OpenDataExchangeDialogCommand { get; protected set; }

        public ICommand SetConnectionCommand { get; protected set; }

        public ICommand ShowInfoCommand { get; protected set; }

        public ICommand ShowHelpCommand { get; protected set; }
        public ICommand ShowManualComand { get; protected set; }
        public ICommand ShowManualEasyStartComand { get; protected set; }

        public ICommand ExportVirtualAreasCommand { get; protected set; }

        /// <summary>
        /// Holds the text shown for the connection. Modbus_ConnectionEstablished and
        /// Modbus_ConnectionLost replace it and raise the change notification themselves, because
        /// this setter does not.
        /// </summary>
        public string PortName { get; protected set; } = "Не подключен";

        /// <summary>
        /// Is non-null only while the data exchange viewer is open. OpenDataExchageDialog uses it
        /// to decide whether to open or close that window.
        /// </summary>
        protected DataExchangeViewerWindow dataExchangeWindow;

        /// <summary>
        /// Starts false in the constructor. It is set false when the port is closed and set true or
        /// false by the version check in RequestBKYVersion.
        /// </summary>
        protected bool readerLoderXMLIsEnabled;
        public bool ReaderLoderXMLIsEnabled
        {
            get => readerLoderXMLIsEnabled;
            set
            {
                readerLoderXMLIsEnabled = value;
                OnPropertyChanged(nameof(ReaderLoderXMLIsEnabled));
            }
        }

        /// <summary>
        /// Null means the device version has not been read on the current connection.
        /// RequestBKYVersion queries only while it is null, and SetConnection resets it so that a
        /// new connection gets queried again.
        /// </summary>
        protected string versionBKY;
        public string VersionBKY
        {
            get => versionBKY;
            set => versionBKY = value;
        }

        public string Title
        {
            // Joins the program name from settings with the four-part version of the executing
            // assembly, separated by a space.
            get => $"{Settings.Default.ProgramName} { Assembly.GetExecutingAssembly().GetName().Version.ToString()}";
        }

        /// <summary>
        /// Is false while ConfigurationLoader is loading or verifying, or while FirmwareLoader is
        /// executing. The null checks let a binding read it before the constructor has created
        /// those view models. The constructor re-raises it on every property change of the three
        /// loader view models.
        /// </summary>
        public bool CanChangeConfiguration
        {
            get
            {
                if (ConfigurationLoader != null)
                {
                    if (ConfigurationLoader.IsLoad || ConfigurationLoader.IsVerify) return false;
                }

                if (FirmwareLoader != null)
                {
                    if (FirmwareLoader.Executing) return false;
                }

                return true;
            }
        }

        /// <summary>
        /// The manager owns the open configuration, the device settings and the event descriptions.
        /// The other fields here are single instances handed to the child view models in the
        /// constructor.
        /// </summary>
        protected ConfigurationManager manager = new ConfigurationManager();
        protected SyncBuilderContext syncBuilderContext = new SyncBuilderContext();
        protected ConfigurationItemEditors editors = new ConfigurationItemEditors();
        /// <summary>
        /// A single Modbus link serves every exchange view model. SetConnection opens and closes
        /// it, and its Established and Lost events update PortName.
        /// </summary>
        protected Utils.Modbus modbus = new Utils.Modbus();
        protected BKUEnvironment bkuEnvironment = new BKUEnvironment();
        protected BlockFunction blockFunction = new BlockFunction();

        /// <summary>
        /// Filled once in the constructor with two entries, one for BKUFirmwareVersion.NEW and one
        /// for BKUFirmwareVersion.OLD.
        /// </summary>
        public IEnumerable<SelectionItem<BKUFirmwareVersion>> FirmwareVersions { get; }

        /// <summary>
        /// Holds every address from the smallest RangeBKUs.From to the largest RangeBKUs.To across
        /// all BKU settings, including both ends.
        /// </summary>
        public IEnumerable<int> DeviceAddresses { get; }

        /// <summary>
        /// The setter forwards the address to each exchange view model that already exists. The
        /// null checks cover a call made before the constructor has created them.
        /// </summary>
        protected int selectedDeviceAddress = 1;
        public int SelectedDeviceAddress
        {
            get => selectedDeviceAddress;
            set
            {
                selectedDeviceAddress = value;

                if (EventReader != null) EventReader.DeviceAddress = selectedDeviceAddress;
                if (FirmwareLoader != null) FirmwareLoader.DeviceAddress = selectedDeviceAddress;
                if (LoaderReaderXML != null) LoaderReaderXML.DeviceAddress = selectedDeviceAddress;
                if (ConfigurationLoader != null)
                    ConfigurationLoader.DeviceAddress = selectedDeviceAddress;
            }
        }

        /// <summary>
        /// Reads and writes bkuEnvironment rather than its own field, so the choice is the same one
        /// the loaders see. The getter gives null when the environment's version matches neither
        /// entry.
        /// </summary>
        public SelectionItem<BKUFirmwareVersion> SelectedFirmwareVersion
        {
            get => FirmwareVersions.
                        Where(i => i.Value == bkuEnvironment.FirmwareVersion).
                        FirstOrDefault();

            set
            {
                bkuEnvironment.FirmwareVersion = value.Value;
            }
        }

        public MainWindowViewModel()
        {
            // Настройки программы

            try
            {
                // The device settings must load here, because the address range and the loader
                // view models below are built from manager.ConfigurationSetting.
                manager.ReadConfigurationSettings(Settings.Default.ConfigurationSettingFilePath);
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Чтения файла описания устройств", $"Ошибка чтения файла описания устройтсв ({ e.Message })");
                // Shutdown does not stop the constructor, and the code after it needs the
                // settings, so the constructor ends here.
                Application.Current.Shutdown();
                return;
            }

            try
            {
                // A failure here is only reported and construction continues. EventReader still
                // receives manager.EventDescriptions in whatever state the failed read left it.
                manager.ReadEventDescriptions(Settings.Default.EventDescriptionFilePath);
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Описание событий системы Олимп", $"Ошибка чтения файла с описание событий ({ e.Message })");
            }

            // Starts the endless version-polling loop on a thread pool thread. The port is still
            // closed at this point, so the loop idles in two-second steps until a connection is
            // opened.
            Task.Run(() =>
            {
                RequestBKYVersion();
            });

            // Min and Max throw InvalidOperationException if BKUSettings is empty, so at least one
            // BKU setting is required.
            var addressFrom = manager.ConfigurationSetting.BKUSettings.
                Select(i => i.RangeBKUs.From).
                Min();

            var addressTo = manager.ConfigurationSetting.BKUSettings.
                Select(i => i.RangeBKUs.To).
                Max();

            // Range takes a start and a count. For example, ranges 1–8 and 5–16 give From 1 and To
            // 16, so the count is 16 - 1 + 1 = 16 and the addresses run 1 through 16.
            DeviceAddresses = Enumerable.Range(addressFrom, addressTo - addressFrom + 1);

            FirmwareVersions = new[]
           {
                new SelectionItem<BKUFirmwareVersion>(){ Value = BKUFirmwareVersion.NEW, Name = "2.* и выше" },
                new SelectionItem<BKUFirmwareVersion>(){ Value = BKUFirmwareVersion.OLD, Name = "1.*" }
           };

            // The manager gets the main window's dispatcher. Application.Current.MainWindow must
            // therefore already be set when this view model is created.
            manager.Dispatcher = Application.Current.MainWindow.Dispatcher;

            // The tree shares editors and the sync context with the other editors but has no busy
            // subscription.
            ConfigurationTree = new ConfigurationTreeViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };

            BKUs = new BKUsViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            // This handler, like the ones below it, sends each child's busy state to the single
            // overlay of this view model.
            BKUs.BusyStateChanged += Child_BusyStateChanged;

            MasterBKUs = new MasterBKUsViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            MasterBKUs.BusyStateChanged += Child_BusyStateChanged;

            KLs = new KLsViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            KLs.BusyStateChanged += Child_BusyStateChanged;

            Sensors = new SensorsViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            Sensors.BusyStateChanged += Child_BusyStateChanged;

            Areas = new AreasViewerViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            Areas.BusyStateChanged += Child_BusyStateChanged;

            Zones = new ZonesViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            Zones.BusyStateChanged += Child_BusyStateChanged;

            DelugeVeils = new DelugeVeilsViewModel()
            {
                Editors = editors,
                SyncContext = syncBuilderContext,
            };
            DelugeVeils.BusyStateChanged += Child_BusyStateChanged;

            // Startup receives only the sync context and takes no part in the device exchange.
            Startup = new StartupViewModel()
            {
                SyncContext = syncBuilderContext,
            };

            // LoaderReaderXML and FirmwareLoader also take the device settings through their
            // constructors.
            LoaderReaderXML = new LoaderReaderXMLViewModel(manager.ConfigurationSetting)
            {
                BKUEnvironment = bkuEnvironment,
                Modbus = modbus,
            };

            // Forwarding every property change lets anything bound to CanChangeConfiguration
            // re-read it while a transfer runs.
            LoaderReaderXML.PropertyChanged += (o, e) =>
            {
                OnPropertyChanged(nameof(CanChangeConfiguration));
            };

            ConfigurationLoader = new ConfigurationLoaderViewModel()
            {
                BKUEnvironment = bkuEnvironment,
                Modbus = modbus,
            };

            ConfigurationLoader.PropertyChanged += (o, e) =>
            {
                OnPropertyChanged(nameof(CanChangeConfiguration));
            };

            FirmwareLoader = new FirmwareLoaderViewModel(manager.ConfigurationSetting)
            {
                BKUEnvironment = bkuEnvironment,
                Modbus = modbus,
            };

            FirmwareLoader.PropertyChanged += (o, e) =>
            {
                OnPropertyChanged(nameof(CanChangeConfiguration));
            };

            EventReader = new EventReaderViewModel()
            {
                BKUEnvironment = bkuEnvironment,
                Modbus = modbus,
                EventDescriptionRepository = manager.EventDescriptions,
            };

            // Save passes false so that it reuses the configuration's source file. Save As uses
            // the default true and always asks for a file name.
            CreateConfigurationCommand = new RelayCommand((o) => CreateConfiguration());
            LoadConfigurationCommand = new RelayCommand((o) => LoadConfiguration());
            SaveConfigurationCommand = new RelayCommand(async (o) => await SaveConfiguration(false));
            SaveConfigurationAsCommand = new RelayCommand(async (o) => await SaveConfiguration());
            SaveConfigurationForARMCommand = new RelayCommand(async (o) => await SaveConfigurationForARM());
            ExportVirtualAreasCommand = new RelayCommand((o) => ExportVirtualAreas());

            OpenDataExchangeDialogCommand = new RelayCommand((o) => OpenDataExchageDialog());
            SetConnectionCommand = new RelayCommand((o) => SetConnection());
            ShowInfoCommand = new RelayCommand((o) => ShowInfo());
            ShowHelpCommand = new RelayCommand((o) => ShowHelp());
            ShowManualComand = new RelayCommand((o) => ShowManual());
            ShowManualEasyStartComand = new RelayCommand((o) => ShowManualEasyStart());

            // Event reading and XML loading start disabled and stay that way until
            // RequestBKYVersion sees the expected device version. The Modbus events are subscribed
            // last, after every view model they touch exists.
            OnPropertyChanged(nameof(Title));
            EventReader.ReadAllButtonTextIsEnabled = false;
            EventReader.ReadWihtParametersTextIsEnabled = false;
            ReaderLoderXMLIsEnabled = false;
            blockFunction.IsEnabled = false;
            modbus.Established += Modbus_ConnectionEstablished;
            modbus.Lost += Modbus_ConnectionLost;
        }


        protected RequestBKYVersionReader RequestVer = new RequestBKYVersionReader();
        /// <summary>
        /// The loop never exits. On each pass with an open port and an unknown version, it reads
        /// the version of device address 1 on a pool thread and stores it. The features are enabled
        /// only when the reply equals exactly "2.1.5". After the await, the code keeps running off
        /// the UI thread, so the sleeps block a pool thread, not the window. Example: a device
        /// replies "2.1.5"; a busy message shows for 6 s, then all three flags become true, and
        /// with VersionBKY set the loop idles in 2-second steps until SetConnection clears it.
        /// </summary>
        private async void RequestBKYVersion()
        {
            RequestBKYVersionOptions versionOptions = null;
            while (true)
            {
                if (modbus != null && modbus.IsOpen && VersionBKY == null)
                {
                    if (VersionBKY == null)
                    {
                        // The options object is built once and reused until a matching version
                        // clears it.
                        if (versionOptions == null)
                        {
                            versionOptions = new RequestBKYVersionOptions()
                            {
                                Modbus = modbus,
                                DeviceAddress = 1,
                            };
                        }
                    }

                    if (versionOptions != null)
                    {
                        await Task.Run(() =>
                        {
                            RequestVer.ReadVersion(versionOptions);
                        });

                        // If the read leaves Version null, VersionBKY stays null. The pass then
                        // shows the mismatch message, and the next pass asks again 10 ms later.
                        VersionBKY = versionOptions.Version;

                        if (VersionBKY == "2.1.5")
                        {
                            versionOptions = null;
                            OnBusy("На БКУ установлена актуальная версия ПО. Функции считывания событий и загрузки XML файла в БКУ доступны.");
                            Thread.Sleep(6000);
                            OffBusy();
                            EventReader.ReadAllButtonTextIsEnabled = true;
                            EventReader.ReadWihtParametersTextIsEnabled = true;
                            ReaderLoderXMLIsEnabled = true;
                        }
                        else
                        {
                            OnBusy("На БКУ установлена не актуальная версия ПО! Функции считывания событий и загрузки XML файла в БКУ не доступны. Рекомендуем выполнить обновление ПО!");
                            Thread.Sleep(4000);
                            OffBusy();
                            EventReader.ReadAllButtonTextIsEnabled = false;
                            EventReader.ReadWihtParametersTextIsEnabled = false;
                            ReaderLoderXMLIsEnabled = false;
                        }
                    }
                    Thread.Sleep(10);
                }
                else
                {
                    Thread.Sleep(2000);
                }
            }
        }
        
        /// <summary>
        /// The content sent by the child is not used. Every child busy state shows the same fixed
        /// text.
        /// </summary>
        private void Child_BusyStateChanged(bool isBusy, string busyContent)
        {
            if (isBusy)
            {
                OnBusy("Подождите");
            }
            else
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Unsaved changes are dropped only after a Yes. After a Yes, the old configuration is
        /// already closed and cleared even if the settings dialog is then cancelled. When nothing
        /// is unsaved, the settings dialog opens directly.
        /// </summary>
        private void CreateConfiguration()
        {
            if (manager.IsExist && !manager.IsSaved())
            {
                var result = MessageBoxWindow.Show("Создание новой конфигурации",
                                               "При создании новой конфигурации все изменения \n текущей будут потеряны. Создать новую конфигурацию?",
                                               MessageBoxButton.YesNo);

                if (result != MessageBoxResult.Yes) return;

                manager.Close();
                UpdateConfiguration(null);
            }

            var setting = new ConfigurationSettingDialogViewModel("Создание конфигурации", manager.ConfigurationSetting);
            var dialog = new ConfigurationSettingWindow()
            {
                DataContext = setting,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            if (dialog.ShowDialog() == true)
            {
                var configuration = manager.Create(new ConfigurationInfo()
                {
                    Name = setting.Name,
                    Description = setting.Description,
                    DeviceAddress = (byte)setting.DeviceAddress,
                });

                // The configuration must reach the editors before OpenMasterBKUEditor is called,
                // so the editor opens on the new configuration.
                UpdateConfiguration(configuration);
                editors.OpenMasterBKUEditor();
            }
        }
        private async void LoadConfiguration()
        {
            // As in CreateConfiguration, unsaved changes are dropped only after the user agrees.
            if (manager.IsExist && !manager.IsSaved() &&
                MessageBoxWindow.Show("Загрузка конфигурации",
                                      "При загрузке конфигурации все изменения \n текущей будут потеряны. Загрузить конфигурацию?",
                                      MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            // If the file dialog is cancelled, nothing changes.
            if (CommonFunction.RequestOpenFile("xml files (*.xml)|*.xml", out var fileName))
            {
                OnBusy("Загрузка конфигурации..");

                try
                {
                    // The views are cleared before the load starts. If LoadAsync throws, the
                    // cleared state remains after the error message is shown.
                    UpdateConfiguration(null);
                    UpdateConfiguration(await manager.LoadAsync(fileName));
                }
                catch (Exception e)
                {
                    MessageBoxWindow.Show("Ошибка", $"Ошибка чтения конфигурации ({e.Message})");
                }
                finally
                {
                    OffBusy();
                }
            }
        }

        /// <summary>
        /// Does the same as LoadConfiguration but without the unsaved-changes prompt.
        /// </summary>
        private async void LoadConfigurationToBKY()
        {
            if (CommonFunction.RequestOpenFile("xml files (*.xml)|*.xml", out var fileName))
            {
                OnBusy("Загрузка конфигурации..");

                try
                {
                    UpdateConfiguration(null);
                    UpdateConfiguration(await manager.LoadAsync(fileName));
                }
                catch (Exception e)
                {
                    MessageBoxWindow.Show("Ошибка", $"Ошибка чтения конфигурации ({e.Message})");
                }
                finally
                {
                    OffBusy();
                }
            }
        }

        /// <summary>
        /// With isNew true, or when SourceFile is empty, a file name is requested; otherwise the
        /// configuration is written back to SourceFile. For example, pressing Save on a
        /// configuration just created (empty SourceFile) behaves like Save As. A cancelled or empty
        /// file name returns without a message.
        /// </summary>
        private async Task SaveConfiguration(bool isNew = true)
        {
            if (!manager.IsExist)
            {
                MessageBoxWindow.Show("Ошибка", $"Отсутствует открытая конфигурация");
                return;
            }

            string newFileName = null;
            if (isNew || manager.SourceFile == string.Empty)
            {
                if (CommonFunction.RequestSaveFile("Сохранение конфигурации", "xml files (*.xml)|*.xml", out var fileName))
                {
                    if (fileName != null && fileName.Length > 0)
                    {
                        newFileName = fileName;
                    }
                }
            }
            else
            {
                newFileName = manager.SourceFile;
            }

            if (newFileName == null || newFileName == string.Empty)
            {
                return;
            }

            try
            {
                OnBusy("Сохранение конфигурации...");
                // The write runs on a pool thread so the window stays responsive. OffBusy comes
                // before the success message so the overlay is gone while the message shows, and
                // the finally clears it on the error path.
                await Task.Run(() => manager.Save(newFileName));
                OffBusy();

                MessageBoxWindow.Show("Сохранение конфигурации", "Сохранено");
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", $"Ошибка сохранения конфигурации в файл ({e.Message})");
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Writes the XML of a single master BKU for the ARM. With one master BKU it is used
        /// directly; with several, the user picks one, and cancelling the choice or the file dialog
        /// returns with nothing written.
        /// </summary>
        public async Task SaveConfigurationForARM()
        {
            if (!manager.IsExist || manager.Configuration.NumberMasterBKUs == 0)
            {
                MessageBoxWindow.Show("Ошибка", $"Нет данных для сохранения");
                return;
            }

            IBKU savedBKU = null;
            if (manager.Configuration.NumberMasterBKUs > 1)
            {
                var items = manager.Configuration.MasterBKUs.Select(i => new SelectionItem<IBKU>()
                {
                    Value = i,
                    Name = i.ToString(),
                }).
                ToArray();
                var itemViewModel = new SelectionItemViewModel<SelectionItem<IBKU>>()
                {
                    Items = items,
                    SelectedItem = items.FirstOrDefault(),
                    Title = "Выбор БКУ",
                    Question = "Выберете БКУ для сохранения",
                };

                var dialog = new ChooseItemWindow()
                {
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    DataContext = itemViewModel,
                    Width = 400,
                    Height = 250
                };
                if (dialog.ShowDialog() == true && itemViewModel.SelectedItem != null)
                {
                    savedBKU = itemViewModel.SelectedItem.Value;
                }
                else
                {
                    return;
                }
            }
            else
            {
                savedBKU = manager.Configuration.MasterBKUs.First();
            }

            if (!CommonFunction.RequestSaveFile("Сохранение конфигурации", "xml files (*.xml)|*.xml", out var fileName))
            {
                return;
            }

            try
            {
                OnBusy("Сохранение конфигурации...");
                // The serializer gets both the whole configuration and the chosen BKU. Serializing
                // and saving both happen on the pool thread.
                await Task.Run(() => ConfigurationXmlSerializer.Serialize(manager.Configuration, savedBKU).Save(fileName));
                OffBusy();
                MessageBoxWindow.Show("Сохранение конфигурации", "Сохранено");
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", $"Ошибка сохранения конфигурации в файл ({e.Message})");
            }
            finally
            {
                OffBusy();
            }
        }

        /// <summary>
        /// Shutdown is called when nothing is unsaved, on No, or on Yes once the manager reports
        /// the configuration saved. Cancel returns without calling anything.
        /// </summary>
        public async Task CloseWindowAsync(CancelEventArgs e)
        {
            if (manager.IsExist && !manager.IsSaved())
            {
                var result = MessageBoxWindow.Show("Завершение программы",
                                                           "Текущая версия конфигурации не сохранена. Сохранить?",
                                                           MessageBoxButton.YesNoCancel);

                if (result == MessageBoxResult.Yes)
                {
                    // A save that fails or is cancelled inside SaveConfiguration leaves the
                    // application running.
                    await SaveConfiguration(false);
                    if (manager.IsSaved()) Application.Current.Shutdown();
                }
                else if (result == MessageBoxResult.No)
                {
                    Application.Current.Shutdown();
                }
            }
            else
            {
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Clearing VersionBKY first makes the polling loop query whatever device the new
        /// connection reaches.
        /// </summary>
        private void SetConnection()
        {
            VersionBKY = null;
            var ports = CommonFunction.GetPorts();
            var itemViewModel = new SelectionItemViewModel<Port>()
            {
                Items = ports,
                SelectedItem = ports.FirstOrDefault(),
                Title = "Выбор порта",
                Question = "Выберете порт для подключения",
            };

            var dialog = new ChooseItemWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                DataContext = itemViewModel,
                Width = 400,
                Height = 250,
            };

            if (dialog.ShowDialog() == true && itemViewModel.SelectedItem != null)
            {
                var port = itemViewModel.SelectedItem;
                try
                {
                    // A port with Id 0 means disconnect. It closes the link and turns the
                    // version-gated features off again.
                    if (port.Id == 0)
                    {
                        modbus.Close();
                        EventReader.ReadAllButtonTextIsEnabled = false;
                        EventReader.ReadWihtParametersTextIsEnabled = false;
                        ReaderLoderXMLIsEnabled = false;
                    }
                    else
                    {
                        // Opens the chosen port at 19200 with no parity, eight data bits and two
                        // stop bits.
                        modbus.Open(new Utils.Modbus.Option(port.Name, 19200, Parity.None, 8, StopBits.Two));
                    }
                }
                catch (Exception e)
                {
                    // After a failed open, the displayed name falls back to the first entry of the
                    // port list.
                    PortName = ports.First().Name;
                    MessageBoxWindow.Show("Ошибка подключения", e.Message);
                }
            }
        }

        /// <summary>
        /// Acts as a toggle: the first call opens a non-modal exchange viewer and subscribes its
        /// view model to every Modbus exchange, and the next call closes it.
        /// </summary>
        private void OpenDataExchageDialog()
        {
            if (dataExchangeWindow == null)
            {
                var dataExchangeViewModel = new DataExchangeViewModel();
                modbus.ExchangeEvent += dataExchangeViewModel.AddExchangeUnit;
                dataExchangeWindow = new DataExchangeViewerWindow()
                {
                    DataContext = dataExchangeViewModel,
                    Owner = Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Width = 600,
                    Height = 350
                };
                dataExchangeWindow.Closed += DataExchangeDialog_Closed;
                dataExchangeWindow.Show();
            }
            else
            {
                DataExchangeDialog_Closed();
            }
        }

        /// <summary>
        /// Serves both as the window's Closed handler and as the direct close path. It removes the
        /// Modbus subscription so the closed view model no longer receives exchanges. Because the
        /// field is cleared, a later call does nothing.
        /// </summary>
        private void DataExchangeDialog_Closed(object sender = null, EventArgs e = null)
        {
            if (dataExchangeWindow != null)
            {
                var dataExchangeViewModel = dataExchangeWindow.DataContext as DataExchangeViewModel;
                modbus.ExchangeEvent -= dataExchangeViewModel.AddExchangeUnit;
                dataExchangeWindow.Close();
                dataExchangeWindow = null;
            }
        }

        /// <summary>
        /// Passing null clears the configuration. Every configuration change goes through here so
        /// the sync context, the editors and the loader always hold the same configuration.
        /// </summary>
        private void UpdateConfiguration(IConfiguration configuration)
        {
            syncBuilderContext.Configuration = configuration;
            editors.Configuration = configuration;
            ConfigurationLoader.Configuration = configuration;
        }

        private void Modbus_ConnectionEstablished(string portName)
        {
            PortName = portName;
            OnPropertyChanged(nameof(PortName));
        }

        private void Modbus_ConnectionLost()
        {
            PortName = "Не подключен";
            OnPropertyChanged(nameof(PortName));
        }

        private void ShowInfo()
        {
            var dialog = new AboutWindow()
            {
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
            };

            dialog.ShowDialog();
        }

        private void ShowHelp()
        {
            try
            {
                // A relative settings path is resolved against the current working directory. Any
                // failure in starting the file, including a missing file, ends in the message box.
                var helpFileName = new FileInfo(Settings.Default.HelpFilePath).FullName;
                Process.Start(helpFileName);
            }
            catch(Exception e)
            {
                MessageBoxWindow.Show("Ошибка", $"Ошибка открытия файл справки ({e.Message})");
            }
        }
        private void ShowManual()
        {
            try
            {
                // Follows the same pattern as ShowHelp but uses the ManualOlimpPath setting.
                var manualFileName = new FileInfo(Settings.Default.ManualOlimpPath).FullName;
                Process.Start(manualFileName);
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", $"Ошибка открытия файл справки ({e.Message})");
            }
        }
        private void ShowManualEasyStart()
        {
            try
            {
                // Follows the same pattern as ShowHelp but uses the ManualEasyStart setting.
                var manualFileName = new FileInfo(Settings.Default.ManualEasyStart).FullName;
                Process.Start(manualFileName);
            }
            catch (Exception e)
            {
                MessageBoxWindow.Show("Ошибка", $"Ошибка открытия файл справки ({e.Message})");
            }
        }

        /// <summary>
        /// Does nothing when no configuration is open. Otherwise it exports areas, zones and deluge
        /// veils to the chosen .xlsx file and reports either success or the error with the file
        /// name.
        /// </summary>
        private void ExportVirtualAreas()
        {
            if (manager.Configuration != null)
            {
                var saveFileDialog = new SaveFileDialog()
                {
                    Title = "Экспорт областей, зон и дренчеров",
                    Filter = "Excel files (*.xlsx)|*.xlsx"
                };

                var result = saveFileDialog.ShowDialog();
                if (result.HasValue && result.Value)
                {
                    if (saveFileDialog.FileName.Length > 0)
                    {
                        try
                        {
                            ConfigurationDataExportImport.ExportVirtualAreas(manager.Configuration, saveFileDialog.FileName);
                            MessageBoxWindow.Show("Экспорт областей, зон и дренчеров", $"Успешно");
                        }
                        catch (Exception e)
                        {
                            MessageBoxWindow.Show("Экспорт областей, зон и дренчеров", $"Ошибка сохранения в файл {saveFileDialog.FileName} ({e.Message})");
                        }
                    }
                }
            }
        }
    }
}
