/*
 * Drives the event log screen: three reading modes (latest events, all events, events with
 * parameters) start background readers that share one CancellationTokenSource. While one mode
 * runs, the buttons of the other two are disabled. Readers report through an IProgress into
 * AddEvent, which on the UI dispatcher numbers each event, adds its description, stores it and
 * feeds the filter lists. Events is the default view of that list, filtered by Filter and
 * refreshed when the filter changes. A null report, a lost connection, a new Modbus or a new
 * device address stops reading.
 */
using ConfiguratorBKU3200D.Commands;
using ConfiguratorBKU3200D.Dialogs;
using ConfiguratorBKU3200D.Models;
using ConfiguratorBKU3200D.Utils;
using ConfiguratorBKU3200D.Views;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

namespace ConfiguratorBKU3200D.ViewModels
{
    class EventReaderViewModel : NotifyPropertyChanged
    {
        public ICommand ClearEventsCommand { get; protected set; }
        public ICommand OpenFilterCommand { get; protected set; }
        public ICommand ExportToExcelCommand { get; protected set; }
        public ICommand StartReadCommand { get; protected set; }
        public ICommand StartReadAllCommand { get; protected set; }
        public ICommand RederWihtParametersComand { get; protected set; }

        public ICollectionView Events { get; protected set; }
        public IEventRepository EventDescriptionRepository { get; set; }
        public IBKUEnvironment BKUEnvironment { get; set; } = new BKUEnvironment();

        /// <summary>
        /// One source for all modes; starting a mode replaces it, and every stop path cancels
        /// whichever mode currently holds it.
        /// </summary>
        protected CancellationTokenSource tokenSource;
        /// <summary>
        /// Changed only on the UI thread, inside AddEvent's dispatcher callback and in Clear.
        /// </summary>
        protected ObservableCollection<SystemEvent> events = new ObservableCollection<SystemEvent>();
        protected Filter filter = new Filter();
        protected EventFilterViewModel filterViewModel;
        protected EventReader reader = new EventReader();
        protected EventReaderAll readerAll = new EventReaderAll();
        protected EventReaderWihtParameters readerWihtParameters = new EventReaderWihtParameters();
        protected IProgress<SystemEvent> progress;
        /// <summary>
        /// These three flags are bound as the buttons' enabled state, despite the word Text in
        /// their names.
        /// </summary>
        protected bool readButtonTextIsEnabled;
        protected bool readAllButtonTextIsEnabled;
        protected bool readWihtParametersTextIsEnabled;
        protected string readButtonText = "Считать последние события";
        protected string readAllButtonText = "Считать все события";
        protected string readWihtParametersButtonText = "Считывание событий с адреса";
        /// <summary>
        /// Passed to the readers as (byte)DeviceAddress, so in the default unchecked context a
        /// value above 255 wraps, e.g. 300 becomes 44.
        /// </summary>
        protected int deviceAddress = 1;
        protected byte bkuSlaveNumber;
        protected bool isRead;
        protected bool isReadAll;
        protected bool isReadWihtParameters;
        protected IModbus modbus;

        public bool ReadButtonTextIsEnabled
        {
            get { return readButtonTextIsEnabled; }
            set
            {
                readButtonTextIsEnabled = value;
                OnPropertyChanged("ReadButtonTextIsEnabled");
            }
        }

        public bool ReadAllButtonTextIsEnabled
        {
            get { return readAllButtonTextIsEnabled; }
            set
            {
                readAllButtonTextIsEnabled = value;
                OnPropertyChanged("ReadAllButtonTextIsEnabled");
            }
        }

        public bool ReadWihtParametersTextIsEnabled
        {
            get { return readWihtParametersTextIsEnabled; }
            set
            {
                readWihtParametersTextIsEnabled = value;
                OnPropertyChanged("ReadWihtParametersTextIsEnabled");
            }
        }

        /// <summary>
        /// Out-of-range values fall back to 1 instead of being rejected, e.g. 0 or 25 becomes 1.
        /// The change is announced even then, so a bound field shows the corrected value.
        /// </summary>
        public byte BKUSlaveNumber
        {
            get { return bkuSlaveNumber; }
            set
            {
                if(value <= 20 && value >= 1)
                {
                    bkuSlaveNumber = value;
                }else
                {
                    bkuSlaveNumber = 1;
                }                
                OnPropertyChanged("BKUSlaveNumber");
            }
        }

        /// <summary>
        /// Caps a boxed int at 1000, e.g. 1500 → 1000, and passes smaller values, negatives
        /// included, unchanged. A baseValue that is not an int makes the cast throw.
        /// </summary>
        private static object CorrectValue(DependencyObject d, object baseValue)
        {
            int value = (int)baseValue;

            if(value > 1000)
            {
                return 1000;
            }
            return value;
        }

        /// <summary>
        /// Setting the flag also swaps the button caption between its start and stop texts;
        /// IsReadAll and IsReadWihtParameters follow the same pattern.
        /// </summary>
        public bool IsRead
        {
            get { return isRead; }
            protected set
            {
                isRead = value;
                ReadButtonText = isRead ? "Остановить" : "Считать последние события";
                OnPropertyChanged("IsRead");
            }
        }

        public string ReadButtonText
        {
            get => readButtonText;
            protected set
            {
                readButtonText = value;
                OnPropertyChanged("ReadButtonText");
            }
        }

        public bool IsReadAll
        {
            get { return isReadAll; }
            protected set
            {
                isReadAll = value;
                ReadAllButtonText = isReadAll ? "Остановить" : "Считать все события";
                OnPropertyChanged("IsReadAll");
            }
        }

        public string ReadAllButtonText
        {
            get => readAllButtonText;
            protected set
            {
                readAllButtonText = value;
                OnPropertyChanged("ReadAllButtonText");
            }
        }

        public bool IsReadWihtParameters
        {
            get { return isReadWihtParameters; }
            protected set
            {
                isReadWihtParameters = value;
                ReadWihtParametersButtonText = isReadWihtParameters ? "Остановить" : "Считывание событий с адреса";
                OnPropertyChanged("IsReadWihtParameters");
            }
        }

        public string ReadWihtParametersButtonText
        {
            get => readWihtParametersButtonText;
            protected set
            {
                readWihtParametersButtonText = value;
                OnPropertyChanged("ReadWihtParametersButtonText");
            }
        }

        /// <summary>
        /// A real change stops any running mode and, when connected, restarts only the
        /// latest-events mode, whichever mode was running before. Setting the same value changes
        /// nothing but still raises the notification.
        /// </summary>
        public int DeviceAddress
        {
            get { return deviceAddress; }
            set
            {
                if (deviceAddress != value)
                {
                    deviceAddress = value;
                    Stop();

                    if (Modbus != null && Modbus.IsOpen)
                        Start(string.Empty);
                }

                OnPropertyChanged("DeviceAddress");
            }
        }

        /// <summary>
        /// Stop runs before the swap so readers on the old connection are cancelled. Lost is moved
        /// from the old connection to the new one, so losing the connection stops reading. No
        /// property change is raised here.
        /// </summary>
        public IModbus Modbus
        {
            get => modbus;
            set
            {
                Stop();

                if (modbus != null)
                    modbus.Lost -= Stop;

                modbus = value;

                if (modbus != null)
                    modbus.Lost += Stop;
            }
        }

        public EventReaderViewModel()
        {
            ClearEventsCommand = new RelayCommand(o => Clear(), null);
            OpenFilterCommand = new RelayCommand(o => OpenFilter(), null);
            ExportToExcelCommand = new RelayCommand(o => ExportToExcel(), null);
            StartReadCommand = new RelayCommand(o => 
            {
                // Each command toggles: it starts its mode when idle and stops it otherwise, and
                // it refuses to start without an open, named port.
                if (IsRead == false)
                {
                    if (Modbus == null || !Modbus.IsOpen || Modbus.PortName == null)
                    {
                        MessageBoxWindow.Show("Считывание последних событий", "Нет соединения", MessageBoxButton.OK);
                        return;
                    }
                    
                    Start(Modbus.PortName);
                }
                else
                    Stop();

            }, null);
            StartReadAllCommand = new RelayCommand(o =>
            {
                if (IsReadAll == false)
                {
                    if (Modbus == null || !Modbus.IsOpen || Modbus.PortName == null)
                    {
                        MessageBoxWindow.Show("Считывание последних событий", "Нет соединения", MessageBoxButton.OK);
                        return;
                    }
                    
                    StartReadAll(Modbus.PortName);
                }
                else
                    StopReadAll();

            }, null);

            RederWihtParametersComand = new RelayCommand(o =>
            {
                if (IsReadWihtParameters == false)
                {
                    if (Modbus == null || !Modbus.IsOpen || Modbus.PortName == null)
                    {
                        MessageBoxWindow.Show("Считывание последних событий", "Нет соединения", MessageBoxButton.OK);
                        return;
                    }
                    StartReadWihtParameters(Modbus.PortName);
                }
                else
                    StopReadWihtParameters();

            }, null);

            filterViewModel = new EventFilterViewModel(filter);

            Events = CollectionViewSource.GetDefaultView(events);
            // Items that are not SystemEvent always pass; events are kept only when the filter
            // accepts them.
            Events.Filter = (item) => !(item is SystemEvent) || filter.CheckEvent(item as SystemEvent);
            // The view does not watch the filter by itself, so this refresh is what makes a filter
            // change visible.
            filter.FilterChanged += () => Events.Refresh();

            // Reports from the readers arrive here; AddEvent itself posts onto
            // Application.Current.Dispatcher, so it works whichever thread runs this callback.
            progress = new Progress<SystemEvent>(p => AddEvent(p));

            // Goes through the setter so the initial value is announced to the view.
            BKUSlaveNumber = 1;
            ReadButtonTextIsEnabled = true;
            ReadAllButtonTextIsEnabled = true;
            ReadWihtParametersTextIsEnabled = true;
        }

        /// <summary>
        /// Stops the read on the shared token, whichever mode runs it, then turns all three
        /// buttons back on.
        /// </summary>
        private void Stop()
        {
            // Cancel only signals. The all-events reader checks the token at the top of each pass,
            // so events from a pass under way can still arrive.
            tokenSource?.Cancel();
            tokenSource = null;
            IsRead = false;
            IsReadAll = false;
            IsReadWihtParameters = false;
            ReadButtonTextIsEnabled = true;
            ReadAllButtonTextIsEnabled = true;
            ReadWihtParametersTextIsEnabled = true;
        }

        /// <summary>
        /// ReadAsync validates the connection synchronously, so a closed port throws here before
        /// the flags below change. The returned task is not kept.
        /// </summary>
        private void StartReadAll(string portName)
        {
            tokenSource = new CancellationTokenSource();
            readerAll.ReadAsync(
                new EventReaderAllOption()
                {
                    ErrorCode = BKUEnvironment.ErrorCode,
                    MaxEventOneTime = BKUEnvironment.MaxEventOneTime,
                    ReadCountEventAddress = BKUEnvironment.CountEventAddress,
                    ReadEventAddress = BKUEnvironment.EventAddress,
                    SizeEvent = BKUEnvironment.SizeEvent,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token,
                    DeviceAddress = (byte)DeviceAddress
                });

            IsReadAll = true;
            // Disabling the other two modes keeps a second mode from replacing the shared token
            // while this one runs.
            ReadButtonTextIsEnabled = false;
            ReadWihtParametersTextIsEnabled = false;
        }

        /// <summary>
        /// Same sequence as StartReadAll, with SlaveAddress added from BKUSlaveNumber.
        /// </summary>
        private void StartReadWihtParameters(string portName)
        {
            tokenSource = new CancellationTokenSource();
            EventReaderWihtParametersOption option = new EventReaderWihtParametersOption
            {
                ErrorCode = BKUEnvironment.ErrorCode,
                MaxEventOneTime = BKUEnvironment.MaxEventOneTime,
                ReadCountEventAddress = BKUEnvironment.CountEventAddress,
                ReadEventAddress = BKUEnvironment.EventAddress,
                SizeEvent = BKUEnvironment.SizeEvent,
                Modbus = Modbus,
                Progress = progress,
                Token = tokenSource.Token,
                DeviceAddress = (byte)DeviceAddress,
                SlaveAddress = BKUSlaveNumber
            };
            readerWihtParameters.ReadAsync(option);

            IsReadWihtParameters = true;
            ReadButtonTextIsEnabled = false;
            ReadAllButtonTextIsEnabled = false;
        }

        /// <summary>
        /// Re-enables only the other two buttons; this mode's own button was never disabled.
        /// </summary>
        private void StopReadAll()
        {
            tokenSource?.Cancel();
            tokenSource = null;
            IsReadAll = false;
            ReadButtonTextIsEnabled = true;
            ReadWihtParametersTextIsEnabled = true;
        }

        /// <summary>
        /// Public mirror of StopReadAll for the parameter mode.
        /// </summary>
        public void StopReadWihtParameters()
        {
            tokenSource?.Cancel();
            tokenSource = null;
            IsReadWihtParameters = false;
            ReadButtonTextIsEnabled = true;
            ReadAllButtonTextIsEnabled = true;
        }

        /// <summary>
        /// Starts the latest-events reader with the same settings as the other modes. DeviceAddress
        /// also calls this when it restarts reading.
        /// </summary>
        private void Start(string portName)
        {
            tokenSource = new CancellationTokenSource();
            reader.ReadAsync(
                new EventReaderOption()
                {
                    ErrorCode = BKUEnvironment.ErrorCode,
                    MaxEventOneTime = BKUEnvironment.MaxEventOneTime,
                    ReadCountEventAddress = BKUEnvironment.CountEventAddress,
                    ReadEventAddress = BKUEnvironment.EventAddress,
                    SizeEvent = BKUEnvironment.SizeEvent,
                    Modbus = Modbus,
                    Progress = progress,
                    Token = tokenSource.Token,
                    DeviceAddress = (byte)DeviceAddress
                });

            IsRead = true;
            ReadAllButtonTextIsEnabled = false;
            ReadWihtParametersTextIsEnabled = false;
        }

        /// <summary>
        /// Clears only the list: filter lists and selections stay, and numbering restarts at 1
        /// because Num comes from the list's count.
        /// </summary>
        public void Clear()
        {
            events.Clear();
        }

        private void AddEvent(SystemEvent newEvent)
        {
            // Posted asynchronously, so events are added in dispatcher order after the reader has
            // moved on.
            Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(() =>
            {
                // A null report ends every mode and resets all buttons; the three stop calls
                // together leave no mode running.
                if(newEvent == null)
                {
                    StopReadWihtParameters(); 
                    StopReadAll();
                    Stop();
                    return;
                }              

                // Numbering follows arrival order, e.g. with two events already listed the next
                // one gets 3.
                newEvent.Num = events.Count + 1;
                // A description is filled in only when a repository is set and knows the id;
                // otherwise the event keeps its own.
                if (EventDescriptionRepository?.Contains(newEvent.Id) ?? false)
                    newEvent.Description = EventDescriptionRepository.GetEventDescription(newEvent.Id).Description;

                events.Add(newEvent);
                filterViewModel?.AddInfoAboutEvent(newEvent);
            }));
        }

        /// <summary>
        /// Does nothing when the list is empty. It exports every received event, not just the
        /// filtered view, and reports success or the exception's message in a message box.
        /// </summary>
        private void ExportToExcel()
        {
            if (events.Any())
            {
                SaveFileDialog fileDialog = new SaveFileDialog();
                fileDialog.Title = "Сохранение списка событий";
                fileDialog.Filter = "Excel files (*.xlsx)|*.xlsx";
                var result = fileDialog.ShowDialog();

                if (result.HasValue && result.Value && fileDialog.FileName.Length > 0)
                {
                    try
                    {
                        ConfigurationDataExportImport.ExportSystemEventsToExcel(events.ToArray(), fileDialog.FileName);
                        MessageBoxWindow.Show("Экспорт списка событий", "Успешно", MessageBoxButton.OK);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxWindow.Show("Экспорт списка событий", $"Ошибка сохранения списка событий в файл {fileDialog.FileName} ({ex.Message})", MessageBoxButton.OK);
                    }
                }
            }
        }

        /// <summary>
        /// Modal, owned by the main window; it binds to the same filterViewModel, so its selections
        /// go straight into the Filter that the Events view uses.
        /// </summary>
        public void OpenFilter()
        {
            var window =
            new EventViewerFilterWindow()
            {
                DataContext = filterViewModel,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            window.ShowDialog();
        }
    }
}
