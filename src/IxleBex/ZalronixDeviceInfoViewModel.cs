/*
 * Drives the device information page for a ZalronixDev. Start takes the device it is handed,
 * subscribes to its commander's connection event, opens the connection, reports bootloader or
 * legacy firmware states, and can start a firmware update check once per device. When the
 * connection is found, the handler reads the firmware build time and bootloader version, then
 * starts a 250 ms one-shot timer that polls runtime measurements and re-arms itself while the page
 * is active. Stop closes the connection, unsubscribes and disposes the timer. WorkingProgress is
 * the shared busy flag: 0 while a read, refresh or restart runs and 100 when idle, and both
 * commands are enabled only at 100.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Utils;

namespace IxleBex
{
    class ZalronixDeviceInfoViewModel : ViewModelBase, IPageViewModel
    {
        /// <summary>
        /// Created in ConnectionFoundHandler and disposed in Stop; null while no polling is set up.
        /// </summary>
        private Timer _measTimer;
        private bool _isActive = false;
        private bool _isMaximized = false;

        private ZalronixDev _selectedDev = null;
        private string _devSpecialMode;
        private string _fwBuildTime;
        private Version _bootloaderVer;
        private ZalronixMeas _devMeas;
        private int _workingProgress = 100;

        private ICommand _refreshInfoCommand = null;
        private ICommand _restartDeviceCommand = null;

        #region IPageViewModel Members
        public string Name { get { return "Device Information"; } }
        public string Description { get { return "Brief information about the selected device"; } }
        public string Avatar { get { return @"..\Images\DeviceInfo\info.png"; } }
        public bool ValidOnDisconnected { get { return false; } }
        public bool IsVisible { get { return true; } }
        public bool IsActive
        {
            get { return _isActive; }
            set { Set(ref _isActive, value); }
        }
        public bool IsMaximized
        {
            get { return _isMaximized; }
            set { Set(ref _isMaximized, value); }
        }
        #endregion

        public ZalronixDev SelectedDev
        {
            get { return _selectedDev; }
            set { Set(ref _selectedDev, value); }
        }

        public string DevSpecialMode
        {
            get { return _devSpecialMode; }
            set { Set(ref _devSpecialMode, value); }
        }

        public string FwBuildTime
        {
            get { return _fwBuildTime; }
            set { Set(ref _fwBuildTime, value); }
        }

        public Version BootloaderVer
        {
            get { return _bootloaderVer; }
            set { Set(ref _bootloaderVer, value); }
        }

        public ZalronixMeas DevMeas
        {
            get { return _devMeas; }
            set { Set(ref _devMeas, value); }
        }

        public int WorkingProgress
        {
            get { return _workingProgress; }
            set
            {
                // Set returns true only when the value changed. Only then is CommandManager told
                // to requery, so buttons re-evaluate CanExecute. The requery is invoked on the UI
                // dispatcher because this setter is called from Task.Run bodies.
                if (Set(ref _workingProgress, value))
                {
                    DispatcherHelper.UIDispatcher.Invoke(() =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }
        }

        public ICommand RefreshInfoCommand
        {
            get
            {
                if (_refreshInfoCommand == null)
                {
                    // Enabled only with a device selected and no work in progress.
                    _refreshInfoCommand = new RelayCommand(
                        () =>
                        {
                            // Runs on a thread-pool task. The 300 ms sleep keeps the busy state
                            // set for at least that long.
                            Task.Run(() =>
                            {
                                WorkingProgress = 0;
                                System.Threading.Thread.Sleep(300);

                                try
                                {
                                    // A device of unknown type is identified first. Otherwise
                                    // device info is read: a zero return code takes the build time
                                    // and bootloader version from it, while a nonzero code clears
                                    // FwBuildTime and leaves BootloaderVer unchanged.
                                    if (SelectedDev.DevType == ZalronixDevType.Unknown)
                                    {
                                        SelectedDev.IdentifyDev();
                                    }
                                    else
                                    {
                                        if (SelectedDev.Commander.GetDeviceInfo(out var info) == 0)
                                        {
                                            FwBuildTime = info.FwBuildTime;
                                            BootloaderVer = info.BlVersion;
                                        }
                                        else
                                        {
                                            FwBuildTime = null;
                                        }

                                        SelectedDev.ReadDevInfo();
                                    }
                                }
                                catch { }

                                // Reached even after an exception, because the empty catch
                                // discards it, so the command becomes enabled again.
                                WorkingProgress = 100;
                            });
                        },
                        () => SelectedDev != null && WorkingProgress == 100
                    );
                }

                return _refreshInfoCommand;
            }
        }

        public ICommand RestartDeviceCommand
        {
            get
            {
                if (_restartDeviceCommand == null)
                {
                    // Besides a selected device and the idle state, CanExecute also requires the
                    // commander to report a live connection.
                    _restartDeviceCommand = new RelayCommand(
                        () =>
                        {
                            // The lambda is async so the reset can be awaited on the task. A zero
                            // result sends an info Message; a nonzero result sends nothing and
                            // only clears the busy state.
                            Task.Run(async () =>
                            {
                                WorkingProgress = 0;

                                if (await SelectedDev.Commander.ResetDevAsync() == 0)
                                {
                                    Messenger.Default.Send(new Message()
                                    {
                                        MsgType = Message.Type.Info,
                                        Brief = "Device restarting done",
                                        Detail = "The device " + SelectedDev.DeviceId + " has been restarted successfully."
                                    });
                                }

                                WorkingProgress = 100;
                            });
                        },
                        () => SelectedDev != null && SelectedDev.Commander.DevConnected && WorkingProgress == 100
                    );
                }

                return _restartDeviceCommand;
            }
        }

        public ZalronixDeviceInfoViewModel()
        {
            // Design time only: fills the page with a sample device, firmware version and
            // measurement, and logs in as Admin.
            if (IsInDesignMode)
            {
                SelectedDev = new ZalronixDev(new SerialPortInfo()
                    {
                        ComPortName = "COM5",
                        Description = "USB Serial Port",
                        DeviceId = "ZALRONIX5C0710A"
                    }
                );
                SelectedDev.FirmwareVer = new Version(1, 2, 3, 4);
                DevMeas = new ZalronixMeas()
                {
                    ZalronixLambda = 1.234,
                    ErrorCode = ZalronixErrorCode.SensorWarmUp,
                };

                UserManager.Instance.Login(User.Admin);
            }
        }

        public void Start(IZalteroDev device)
        {
            Logger.Debug("Start " + Name + " screen");

            // A device that is not a ZalronixDev gives null, so the connection steps are skipped
            // and neither special-mode branch matches.
            SelectedDev = device as ZalronixDev;

            if (SelectedDev != null)
            {
                // Unsubscribing before subscribing keeps a single handler attached when Start runs
                // again for the same device.
                SelectedDev.Commander.EventConnectionFound -= ConnectionFoundHandler;
                SelectedDev.Commander.EventConnectionFound += ConnectionFoundHandler;
                SelectedDev.Commander.Open();
            }

            string specialMode = null;

            // With a null device the null-conditional access yields null, which matches neither
            // state.
            if (SelectedDev?.DevState == DevState.Bootloader)
            {
                specialMode = "Bootloader";
            }
            else if (SelectedDev?.DevState == DevState.LegacyFw)
            {
                specialMode = "This device is running a legacy firmware which is not supported by this software";

                // For legacy firmware a warning notice is sent. Picking its single option selects
                // the best-known firmware source, marks an update suggestion and switches to the
                // firmware update page.
                Notice notice = new Notice
                {
                    Severe = Notice.Severity.Warning,
                    Content = "The firmware in this device is not supported by this software. It is strongly recommended to update it to the latest firmware.",
                    Remark = "Click \"Update firmware\" to update the device's firmware",
                    Options = new string[] { "Update firmware" },
                    Callback = (_, option) =>
                    {
                        if (option == Notice.Result.Option1)
                        {
                            ViewModelLocator.Instance.ZalronixFirmwareUpdateVm.SelectedFwSource = FirmwareSource.BestKnown;
                            ViewModelLocator.Instance.ZalronixFirmwareUpdateVm.UpdateSuggestNeeded = true;
                            ViewModelLocator.Instance.MainWindowVm.ChangePageCommand.Execute(ViewModelLocator.Instance.ZalronixFirmwareUpdateVm);
                        }
                    }
                };

                Messenger.Default.Send(notice);
            }

            DevSpecialMode = specialMode;
            // Cleared so a reading from a previous device is not shown until the timer delivers a
            // new one.
            DevMeas = null;

            // IsFirstCheckDone is set when the task ends, even when firmware notifications are
            // off, so later Start calls for this device skip the check.
            if (SelectedDev != null && !SelectedDev.IsFirstCheckDone)
            {
                // Runs off the calling thread because CheckFirmwareUpdate waits in a loop for the
                // firmware cache.
                Task.Run(() =>
                {
                    if (AppSetting.Instance.DevFirmwareNotification) CheckFirmwareUpdate();
                    SelectedDev.IsFirstCheckDone = true;
                });
            }
        }

        public void Stop()
        {
            Logger.Debug("Stop " + Name + " screen");

            if (SelectedDev != null)
            {
                // The connection is closed before the handler is removed.
                SelectedDev.Commander.Close();
                SelectedDev.Commander.EventConnectionFound -= ConnectionFoundHandler;
            }

            // Stopping and disposing the timer ends polling. Nulling the field lets a later
            // connection event create a new timer.
            if (_measTimer != null)
            {
                _measTimer.Stop();
                _measTimer.Dispose();
                _measTimer = null;
            }
        }

        /// <summary>
        /// Runs on the commander's connection event: reads static device info under the busy flag,
        /// then starts measurement polling.
        /// </summary>
        private void ConnectionFoundHandler()
        {
            WorkingProgress = 0;

            if (SelectedDev.Commander.GetDeviceInfo(out var info) == 0)
            {
                FwBuildTime = info.FwBuildTime;
                BootloaderVer = info.BlVersion;
            }
            else
            {
                FwBuildTime = null;
            }

            WorkingProgress = 100;

            // One-shot 250 ms timer. AutoReset is false and Elapsed restarts it only after a read,
            // so reads never overlap. For example, a 50 ms read starts the next read about 300 ms
            // after the previous tick began.
            _measTimer = new Timer(250);
            _measTimer.AutoReset = false;
            _measTimer.Elapsed += (s, e) =>
            {
                // If the page is inactive at a tick, polling stops and only a new connection event
                // creates a new timer.
                if (!IsActive) return;

                // A nonzero return keeps the last measurement shown.
                if (SelectedDev.Commander.GetRuntimeMeasurements(out var meas) == 0)
                {
                    DevMeas = meas;
                }

                // IsActive is checked again because it can change during the read.
                if (IsActive) _measTimer.Start();
            };

            _measTimer.Start();

            // Requery on the UI thread so both commands re-evaluate CanExecute once the connection
            // is up and WorkingProgress is back at 100.
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                CommandManager.InvalidateRequerySuggested();
            });
        }

        /// <summary>
        /// Prepares the firmware update view model, waits for its cache, hands it the device, and
        /// sends an update notice when a newer main version is found.
        /// </summary>
        private void CheckFirmwareUpdate()
        {
            var updateVm = ViewModelLocator.Instance.ZalronixFirmwareUpdateVm;

            updateVm.SelectedFwSource = FirmwareSource.BestKnown;
            // Reset so a version left over from an earlier device cannot pass the comparison
            // below.
            updateVm.NewMainVersion = null;

            // Polls every 200 ms; the calling task waits as long as FwCacheUpdated stays false.
            while (!updateVm.FwCacheUpdated)
            {
                System.Threading.Thread.Sleep(200);
            }

            // NewMainVersion is read after this Start call returns.
            updateVm.Start(SelectedDev);

            if (SelectedDev.DevState == DevState.Application &&
                updateVm.NewMainVersion != null && SelectedDev.FirmwareVer != null &&
                updateVm.NewMainVersion > SelectedDev.FirmwareVer)
            {
                updateVm.UpdateSuggestNeeded = true;

                Messenger.Default.Send(new Notice
                {
                    Severe = Notice.Severity.Info,
                    Content = $"Main firmware v{updateVm.NewMainVersion} is available for this device",
                    Remark = "Click \"Update\" to update the device firmware",
                    Options = new string[] { "Update" },
                    Callback = (_, option) =>
                    {
                        if (option == Notice.Result.Option1)
                        {
                            ViewModelLocator.Instance.MainWindowVm.ChangePageCommand.Execute(updateVm);
                        }
                    }
                });
            }

            // If the update page is not the active page, its Stop is called and Open is called
            // again on this device's commander.
            if (!updateVm.IsActive)
            {
                updateVm.Stop();
                SelectedDev.Commander.Open();
            }
        }
    }
}
