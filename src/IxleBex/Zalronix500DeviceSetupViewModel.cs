/*
 * Drives the device setup page. Start hooks the device commander's events and opens it, and each
 * connection found runs InitParams. InitParams loads the parameter model for the server's project
 * and variant, filters it by the current user's rights, hooks two interface parameters and then
 * reads every readable parameter. The commands move values between Parameters and the device on
 * background tasks, pausing the commander while writing. WorkingProgress is both the progress
 * shown and a gate: the two change handlers act only while it is 100, so values arriving during a
 * refresh or write never trigger their automatic settings.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Utils;
using Message = Utils.Message;

namespace IxleBex
{
    class Zalronix500DeviceSetupViewModel : ViewModelBase, IPageViewModel
    {
        public string FilterText { get; set; } = string.Empty;

        /// <summary>
        /// Outside design mode the list stays empty until a connection is found. In design mode,
        /// sample rows are built and grouped by Feature the same way InitParams groups the real
        /// list.
        /// </summary>
        public Zalronix500DeviceSetupViewModel()
        {
            if (IsInDesignMode)
            {
                Parameters = new List<Parameter>
                {
                    new Parameter { Text = "Parameter", RawDataType = "STRING", ParsedValue = "Some long dummy value", CanRead = true, CanWrite = true, Dirty = false, ExtraInfoList = new List<ParamExtraInfo>() { new ParamExtraInfo() { Type = ParamExtraInfo.InfoType.Unit, Text = "Unit" } } },
                    new Parameter { Text = "Flow warning threshold", RawDataType = "STRING", ParsedValue = "7.6", CanRead = true, CanWrite = true, ExtraInfoList = new List<ParamExtraInfo>() { new ParamExtraInfo() { Type = ParamExtraInfo.InfoType.Note, Text = "Flow warning must be less than flow fault" }, new ParamExtraInfo() { Type = ParamExtraInfo.InfoType.Unit, Text = "LPM" } } },
                    new Parameter { Text = "Enumeration parameter", RawDataType = "UINT8", UiDataType = "ENUM", ParsedValue = "0", CanRead = true, CanWrite = true, Dirty = false, EnumList = new List<ParamEnum>() { new ParamEnum() { Text = "Enum text", Value = 0 } }, ExtraInfoList = new List<ParamExtraInfo>() { new ParamExtraInfo() { Type = ParamExtraInfo.InfoType.Note, Text = "Flow warning must be less than flow fault" }, new ParamExtraInfo() { Type = ParamExtraInfo.InfoType.Unit, Text = "LPM" } } }
                };
                ICollectionView view = CollectionViewSource.GetDefaultView(Parameters);
                view.GroupDescriptions.Clear();
                view.GroupDescriptions.Add(new PropertyGroupDescription("Feature"));
            }
        }
        #region Attributes
        /// <summary>
        /// Set when a connection is found and after a device reset, and cleared by
        /// RefreshAllCommand; InitParams reads all parameters while it is set.
        /// </summary>
        private bool _paramRefreshNeeded = false;

        /// <summary>
        /// Both start at -1, so the first InitParams loads a model unless the server reports -1 for
        /// both ids.
        /// </summary>
        private int _projectId = -1;
        private int _variantId = -1;
        /// <summary>
        /// Compared with SelectedDev.DeviceId, so a different device with the same project and
        /// variant still gets a full read.
        /// </summary>
        private string _deviceId = string.Empty;
        /// <summary>
        /// Kept across connections and replaced only when the project or variant changes. Its
        /// Parameter objects are reused, so flags set by FilterParamsByUser stay on them.
        /// </summary>
        private DeviceParams _deviceParams;

        /// <summary>
        /// The user the current Parameters were filtered for; a different user at the next
        /// connection causes a new filtering.
        /// </summary>
        private User _currentUser;

        #endregion

        #region IPageViewModel Members
        public string Name => "Device Setup";
        public string Description => "Configure device settings of ZALRONIX500 device";
        public string Avatar => "..\\Images\\DeviceSetup\\setting.png";
        public bool ValidOnDisconnected => false;
        public bool IsVisible => true;
        private bool _isActive;
        public bool IsActive
        {
            get => _isActive;
            set => Set(ref _isActive, value);
        }
        private bool _isMaximized;
        public bool IsMaximized
        {
            get => _isMaximized;
            set => Set(ref _isMaximized, value);
        }
        private ZalronixDev _selectedDev;
        public ZalronixDev SelectedDev
        {
            get => _selectedDev;
            set => Set(ref _selectedDev, value);
        }
        /// <summary>
        /// Null when there is no device or no model; RefreshAllCommand and WriteDirtyAllCommand
        /// check for null before they run.
        /// </summary>
        private List<Parameter> _parameters = new List<Parameter>();
        public List<Parameter> Parameters
        {
            get => _parameters;
            private set => Set(ref _parameters, value);
        }
        /// <summary>
        /// 100 means idle. Commands set it to 0 before device I/O and back to 100 afterwards, and
        /// the interface change handlers ignore changes unless it is 100.
        /// </summary>
        private int _workingProgress = 100;
        public int WorkingProgress
        {
            get => _workingProgress;
            set => Set(ref _workingProgress, value);
        }

        private System.Windows.Input.ICommand _writeParamCommand;
        public System.Windows.Input.ICommand WriteParamCommand
        {
            get
            {
                if (_writeParamCommand == null)
                {
                    // Writes, then saves, and reads the value back only when both succeed, so the
                    // shown value is what the device holds. If the write or the save does not
                    // return Ok, the edit and its dirty flag are kept. The commander is paused for
                    // the whole exchange and resumed on both paths.
                    _writeParamCommand = new RelayCommand<Parameter>((param) =>
                    {
                        Task.Run(() =>
                        {
                            WorkingProgress = 0;

                            SelectedDev.Commander.Pause();
                            if (SelectedDev.Commander.WriteParam(param.Puc, param.RawValue) == CmdResult.Ok &&
                                SelectedDev.Commander.SaveParams() == CmdResult.Ok)
                            {
                                SelectedDev.Commander.ReadParam(param.Puc, out byte[] value);
                                param.RawValue = value;
                                param.Dirty = false;
                                SelectedDev.IsDirty = true;
                            }
                            else
                            {
                                Messenger.Default.Send(new Message() { MsgType = Message.Type.Error, Brief = "Error saving setting", Detail = $"Failed to save the setting to device {SelectedDev.DeviceId}." });
                            }
                            SelectedDev.Commander.Resume(false);

                            WorkingProgress = 100;
                            // Every command's CanExecute depends on Dirty and on the connection,
                            // so WPF is told to query them again. This is done through the UI
                            // dispatcher because the code runs on a pool thread.
                            Application.Current.Dispatcher.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
                        });
                    }, (param) => (SelectedDev != null) && SelectedDev.Commander.DevConnected && param.Dirty && param.CanWrite);
                }
                return _writeParamCommand;
            }
        }

        private System.Windows.Input.ICommand _readParamCommand;
        public System.Windows.Input.ICommand ReadParamCommand
        {
            get
            {
                if (_readParamCommand == null)
                {
                    _readParamCommand = new RelayCommand<Parameter>((param) =>
                    {
                        // Unlike the other commands this runs synchronously on the caller's thread
                        // and doesn't pause the commander. A failed read keeps the value and its edit.
                        if (SelectedDev.Commander.ReadParam(param.Puc, out byte[] value) == CmdResult.Ok)
                        {
                            // WorkingProgress stays at 100 here, so a change handler hooked in
                            // InitParams acts on the value read, unlike during RefreshAllCommand.
                            param.RawValue = value;
                            param.Dirty = false;
                        }
                        Application.Current.Dispatcher.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
                    }, (param) => (SelectedDev != null) && SelectedDev.Commander.DevConnected && param.CanRead);
                }
                return _readParamCommand;
            }
        }

        private System.Windows.Input.ICommand _refreshAllCommand;
        public System.Windows.Input.ICommand RefreshAllCommand
        {
            get
            {
                if (_refreshAllCommand == null)
                {
                    // Reads every readable parameter from the device and clears their dirty flags.
                    // It can run only with a connected device and a parameter list.
                    _refreshAllCommand = new RelayCommand(() =>
                    {
                        Task.Run(() =>
                        {
                            Logger.Debug($"Start reading parameters of the device");

                            WorkingProgress = 0;
                            SelectedDev.Commander.ReloadParams();

                            // Only parameters the current user can read are fetched, in list
                            // order.
                            List<Parameter> paramsToRead = Parameters.Where(param => param.CanRead).ToList();
                            int numParams = paramsToRead.Count;
                            int numReads = 0;
                            paramsToRead.ForEach(param =>
                            {
                                // Progress is raised before each read, so with 4 parameters it
                                // goes 0, 25, 50, 75, and reaches 100 only after the last read, so
                                // the change handlers ignore every value read here. An empty list
                                // never enters the lambda, so numParams of zero is never divided by.
                                WorkingProgress = (numReads++) * 100 / numParams;
                                SelectedDev.Commander.ReadParam(param.Puc, out byte[] value);
                                param.RawValue = value;
                                // Every read clears Dirty, so edits made before the refresh are
                                // replaced by the device's values.
                                param.Dirty = false;
                            });

                            _paramRefreshNeeded = false;
                            WorkingProgress = 100;
                            Application.Current.Dispatcher.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
                        });
                    }, () => (SelectedDev != null) && SelectedDev.Commander.DevConnected && Parameters != null);
                }
                return _refreshAllCommand;
            }
        }

        private System.Windows.Input.ICommand _writeDirtyParamsCommand;
        public System.Windows.Input.ICommand WriteDirtyAllCommand
        {
            get
            {
                if (_writeDirtyParamsCommand == null)
                {
                    // Writes each dirty parameter in list order and reads it back when the write
                    // returns Ok; a parameter whose write fails stays dirty for the next attempt.
                    // One SaveParams follows all the writes, and only when there was something to
                    // write.
                    _writeDirtyParamsCommand = new RelayCommand(() =>
                    {
                        Task.Run(() =>
                        {
                            WorkingProgress = 0;
                            SelectedDev.Commander.Pause();

                            List<Parameter> paramsToWrite = Parameters.Where(param => param.Dirty).ToList();
                            int numParams = paramsToWrite.Count;
                            int numWrites = 0;

                            Logger.Debug("Start writing dirty parameters onto the device");
                            paramsToWrite.ForEach(param =>
                            {
                                // Same progress scheme as the refresh: with 2 dirty parameters it
                                // shows 0, then 50. An empty list never enters the lambda, so it
                                // never divides by zero.
                                WorkingProgress = (numWrites++) * 100 / numParams;
                                if (SelectedDev.Commander.WriteParam(param.Puc, param.RawValue) == CmdResult.Ok)
                                {
                                    SelectedDev.Commander.ReadParam(param.Puc, out byte[] value);
                                    param.RawValue = value;
                                    param.Dirty = false;
                                }
                            });

                            // SelectedDev.IsDirty is set only after SaveParams returns Ok.
                            if (paramsToWrite.Count > 0 && SelectedDev.Commander.SaveParams() != CmdResult.Ok)
                            {
                                Messenger.Default.Send(new Message() { MsgType = Message.Type.Error, Brief = "Error saving settings", Detail = $"Failed to save the settings to device {SelectedDev.DeviceId}." });
                            }
                            else if (paramsToWrite.Count > 0)
                            {
                                SelectedDev.IsDirty = true;
                            }
                            SelectedDev.Commander.Resume(false);

                            WorkingProgress = 100;
                            Application.Current.Dispatcher.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
                        });
                    }, () => (SelectedDev != null) && SelectedDev.Commander.DevConnected && Parameters != null && Parameters.Any(param => param.Dirty));
                }
                return _writeDirtyParamsCommand;
            }
        }

        private System.Windows.Input.ICommand _resetFactoryParamCommand;
        public System.Windows.Input.ICommand ResetDefaultParamCommand
        {
            get
            {
                if (_resetFactoryParamCommand == null)
                {
                    // Only changes the local value: Default is copied into RawValue and marked
                    // dirty, and it reaches the device only through a write command.
                    // CanResetFactory already requires a non-null Default, so SequenceEqual always
                    // has a list to compare with.
                    _resetFactoryParamCommand = new RelayCommand<Parameter>((param) =>
                    {
                        if (param.RawValue == null || !param.RawValue.SequenceEqual(param.Default))
                        {
                            param.RawValue = param.Default;
                            param.Dirty = true;
                        }
                    }, (param) => (SelectedDev != null) && SelectedDev.Commander.DevConnected && param.CanResetFactory && (param.RawValue == null || !param.RawValue.SequenceEqual(param.Default)));
                }
                return _resetFactoryParamCommand;
            }
        }

        private System.Windows.Input.ICommand _resetDevCommand;
        public System.Windows.Input.ICommand ResetDevCommand
        {
            get
            {
                if (_resetDevCommand == null)
                {
                    // Progress is set around the reset here. ResetStartedHandler and
                    // ResetDoneHandler also move it when the commander raises its reset events.
                    _resetDevCommand = new RelayCommand(() =>
                    {
                        Task.Run(async () =>
                        {
                            WorkingProgress = 0;

                            if (await SelectedDev.Commander.ResetDevAsync() != CmdResult.Ok)
                            {
                                Messenger.Default.Send(new Message() { MsgType = Message.Type.Error, Brief = "Error restarting device", Detail = $"Failed to reset the device {SelectedDev.DeviceId}." });
                            }

                            WorkingProgress = 100;
                            Application.Current.Dispatcher.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
                        });
                    }, () => (SelectedDev != null) && SelectedDev.Commander.DevConnected);
                }
                return _resetDevCommand;
            }
        }

        /// <summary>
        /// Removing each handler before adding it keeps one subscription, even when Start runs
        /// twice for the same device. A device that is not a ZalronixDev leaves SelectedDev and
        /// Parameters null, so every command is disabled.
        /// </summary>
        public void Start(IZalteroDev device)
        {
            Logger.Debug($"Start {Name} screen");
            SelectedDev = device as ZalronixDev;

            if (SelectedDev != null)
            {
                SelectedDev.Commander.EventConnectionFound -= ConnectionFoundHandler;
                SelectedDev.Commander.EventConnectionFound += ConnectionFoundHandler;
                SelectedDev.Commander.EventDevResetStart -= ResetStartedHandler;
                SelectedDev.Commander.EventDevResetStart += ResetStartedHandler;
                SelectedDev.Commander.EventDevResetDone -= ResetDoneHandler;
                SelectedDev.Commander.EventDevResetDone += ResetDoneHandler;
                SelectedDev.Commander.Open();
            }
            else
            {
                Parameters = null;
            }
        }

        public void Stop()
        {
            Logger.Debug($"Stop {Name} screen");
            if (SelectedDev != null)
            {
                SelectedDev.Commander.Close();
                SelectedDev.Commander.EventConnectionFound -= ConnectionFoundHandler;
                SelectedDev.Commander.EventDevResetStart -= ResetStartedHandler;
                SelectedDev.Commander.EventDevResetDone -= ResetDoneHandler;
            }
        }
        #endregion

        #region Event handlers
        private void ConnectionFoundHandler()
        {
            try
            {
                // Set before InitParams, so every connection ends with a full read whenever
                // RefreshAllCommand can execute.
                _paramRefreshNeeded = true;
                InitParams();
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, and command states are still queried again
                // afterwards.
                Logger.Error(ex, "Failed to initialize device parameters");
            }
            DispatcherHelper.UIDispatcher.Invoke(new Action(CommandManager.InvalidateRequerySuggested));
        }

        private void ResetStartedHandler()
        {
            WorkingProgress = 0;
        }

        private void ResetDoneHandler()
        {
            // A reset only marks the values as stale; they are read again when the next connection
            // is found.
            _paramRefreshNeeded = true;
            WorkingProgress = 100;
        }
        #endregion

        #region Helper methods
        /// <summary>
        /// Needs SelectedDev set. Reloads the model only when the server's project or variant
        /// differs from the last load, and filters again when the model was reloaded or the user
        /// changed. It then pushes the firmware revision into the model, regroups the view on the
        /// UI thread and finally reads all parameters when needed.
        /// </summary>
        private void InitParams()
        {
            bool forceRefreshParams = false;

            // Only reload parameter list if project or variant change.
            if (_projectId != SelectedDev.Commander.ServerProjectId ||
                _variantId != SelectedDev.Commander.ServerVariantId)
            {
                _projectId = SelectedDev.Commander.ServerProjectId;
                _variantId = SelectedDev.Commander.ServerVariantId;
                // Load may return null. Parameters then becomes null below, and the final read is
                // skipped because RefreshAllCommand needs a list.
                _deviceParams = DeviceParams.Load(_projectId, _variantId);
                forceRefreshParams = true;
            }

            // Update parameter list
            if (_deviceParams != null)
            {
                if (forceRefreshParams || UserManager.Instance.CurrentUser != _currentUser)
                {
                    _currentUser = UserManager.Instance.CurrentUser;
                    // Filtering sets CanRead, CanWrite and the other flags on the model's shared
                    // Parameter objects, not on copies.
                    Parameters = FilterParamsByUser(_deviceParams.ParamList, _currentUser);

                    _paramRefreshNeeded = true;
                    // These Parameter objects survive filtering, so each handler is removed before
                    // it is added to keep one subscription per parameter.
                    Parameter editParam = Parameters.FirstOrDefault(p => p.Puc == 0x112);
                    if (editParam != null)
                    {
                        editParam.EventParamChanged -= InterfaceParam_EventParamChanged;
                        editParam.EventParamChanged += InterfaceParam_EventParamChanged;
                    }

                    Parameter frameFormatParam = Parameters.FirstOrDefault(p => p.Puc == 0x101);
                    if (frameFormatParam != null)
                    {
                        frameFormatParam.EventParamChanged -= CanFrameFormatParam_EventParamChanged;
                        frameFormatParam.EventParamChanged += CanFrameFormatParam_EventParamChanged;
                    }
                }

                // Assigned on every call; the setter re-evaluates conditions only when the
                // revision differs from the previous one.
                _deviceParams.FirmwareRev = SelectedDev.Commander.ServerAppRev;
            }
            else
            {
                Parameters = null;
            }

            // Update UI using Dispatcher
            DispatcherHelper.UIDispatcher.Invoke(new Action(() =>
            {
                // The view is rebuilt after every change to Parameters, because the default view
                // belongs to the list instance and grouping by Feature has to be set on the new
                // one. Without a parameter list there is no view.
                ICollectionView view = CollectionViewSource.GetDefaultView(Parameters);
                view?.GroupDescriptions.Clear();
                view?.GroupDescriptions.Add(new PropertyGroupDescription("Feature"));
            }));

            // Reads everything when the model was reloaded, a refresh is pending or the device
            // changed. Execute starts a background task and returns at once.
            if (forceRefreshParams || _paramRefreshNeeded || _deviceId != SelectedDev.DeviceId)
            {
                _deviceId = SelectedDev.DeviceId;
                if (RefreshAllCommand.CanExecute(null))
                {
                    RefreshAllCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Acts only while WorkingProgress is 100. It first gives the seven related parameters back
        /// the current user's write rights, then fills in fixed values for the chosen interface
        /// index. A parameter absent from the list is replaced by a throwaway Parameter, so
        /// assignments to it have no effect and need no null checks.
        /// </summary>
        private void InterfaceParam_EventParamChanged(Parameter param)
        {
            Parameter empty = new Parameter();
            if (WorkingProgress != 100)
            {
                return;
            }
            // CAN_BAUD_RATE (0x100)
            Parameter baudRateParam = Parameters.FirstOrDefault(p => p.Puc == 0x100) ?? empty;
            // CAN_CONFIG (0x102)
            Parameter configParam = Parameters.FirstOrDefault(p => p.Puc == 0x102) ?? empty;
            // CAN_BAUD_RATE_2ND (0x103)
            Parameter baudRate2ndParam = Parameters.FirstOrDefault(p => p.Puc == 0x103) ?? empty;
            // CAN_FORMAT (0x101)
            Parameter canFormatParam = Parameters.FirstOrDefault(p => p.Puc == 0x101) ?? empty;
            // UART_DATA_SIZE (0x111)
            Parameter maxDataSizeParam = Parameters.FirstOrDefault(p => p.Puc == 0x111) ?? empty;
            // UART_CONFIG (0x110)
            Parameter uartConfigParam = Parameters.FirstOrDefault(p => p.Puc == 0x110) ?? empty;
            Parameter pollingAddressParam = Parameters.FirstOrDefault(p => p.Puc == 0x113) ?? empty;

            // The current user's write right, as FilterParamsByUser gave it.
            bool UserCanWrite(Parameter p) => ((_currentUser == User.Admin) ? p.AdminAccess : p.OperatorAccess).HasFlag(ParamAccess.Write);

            baudRateParam.CanWrite = UserCanWrite(baudRateParam);
            configParam.CanWrite = UserCanWrite(configParam);
            baudRate2ndParam.CanWrite = UserCanWrite(baudRate2ndParam);
            canFormatParam.CanWrite = UserCanWrite(canFormatParam);
            maxDataSizeParam.CanWrite = UserCanWrite(maxDataSizeParam);
            uartConfigParam.CanWrite = UserCanWrite(uartConfigParam);
            pollingAddressParam.CanWrite = UserCanWrite(pollingAddressParam);

            // Each interface mode starts from the user's write rights and then locks only what it
            // needs, so a lock left by an earlier mode never lingers. Modes 4, 5, 8 and 9 set only
            // some fields and leave the rest at their current values.
            switch (param.EnumIndex)
            {
                case 0:     // PEAK CAN-J1939
                    baudRateParam.ParsedValue = "500";
                    canFormatParam.EnumIndex = 0;        // CAN Extended (J1939)
                    configParam.EnumIndex = 1;           // Enabled
                    maxDataSizeParam.EnumIndex = 10;     // 8 Bytes
                    pollingAddressParam.ParsedValue = "0";
                    baudRate2ndParam.ParsedValue = "1";
                    break;
                case 1:     // PEAK PGN FF00 (7E5)
                    baudRateParam.ParsedValue = "7E5";
                    canFormatParam.EnumIndex = 0;        // CAN Extended (J1939)
                    configParam.EnumIndex = 1;           // Enabled
                    maxDataSizeParam.EnumIndex = 0;      // 1 Bytes
                    pollingAddressParam.ParsedValue = "0";
                    baudRate2ndParam.ParsedValue = "0";
                    maxDataSizeParam.CanWrite = false;   // Max Data Size must be 1 byte in this mode.
                    break;
                case 2:     // PEAK PGN FF07 (7E6)
                    baudRateParam.ParsedValue = "7E6";
                    canFormatParam.EnumIndex = 0;        // CAN Extended (J1939)
                    configParam.EnumIndex = 1;           // Enabled
                    maxDataSizeParam.EnumIndex = 7;
                    pollingAddressParam.ParsedValue = "0";
                    baudRate2ndParam.ParsedValue = "0";
                    break;
                case 3:     // ECU SAE-J1939 (250K)
                    baudRateParam.ParsedValue = "180";
                    canFormatParam.EnumIndex = 1;        // CAN Std.
                    configParam.EnumIndex = 1;           // Enabled
                    maxDataSizeParam.EnumIndex = 10;     // 8 Bytes
                    pollingAddressParam.ParsedValue = "0";
                    baudRate2ndParam.ParsedValue = "1";
                    break;

                case 4:     // ECU SAE-J1939 (500K)
                case 5:     // AdBlue SAE-J1939
                    configParam.EnumIndex = 1;           // Enabled
                    maxDataSizeParam.EnumIndex = 9;      // 4 Byte
                    configParam.CanWrite = false;        // Not support in this mode
                    break;
                case 6:     // ECU J1708 (FF00h --> RP1210)
                    baudRateParam.ParsedValue = "460";
                    canFormatParam.EnumIndex = 0;        // CAN Extended (J1939)
                    configParam.EnumIndex = 0;           // Disabled
                    maxDataSizeParam.EnumIndex = 9;      // 4 Byte
                    pollingAddressParam.ParsedValue = "0";
                    baudRate2ndParam.ParsedValue = "1";
                    break;
                case 7:     // ECU ISO-15765 (500K-11Bit-7E8)
                    baudRateParam.ParsedValue = "2B1";
                    canFormatParam.EnumIndex = 0;        // CAN exteneded
                    configParam.EnumIndex = 0;           // Diabled
                    maxDataSizeParam.EnumIndex = 9;      // 4 Byte
                    pollingAddressParam.ParsedValue = "0";
                    baudRate2ndParam.ParsedValue = "1";
                    break;
                case 8:     // HART/HART-IT
                    configParam.EnumIndex = 1;           // Enabled
                    baudRate2ndParam.ParsedValue = "1";
                    configParam.CanWrite = false;        // Not support in this mode
                    break;
                case 9:     // Serial Port (RS232/422)
                    break;
                // An index outside 0 to 9 changes nothing beyond restoring write rights.
                default:
                    break;
            }
        }

        /// <summary>
        /// A CAN format change rewrites the baud rate only when the interface parameter's index is
        /// 1: format index 1 gives "0x18DA28F1", any other index gives "7E5". Like the interface
        /// handler, it is ignored while WorkingProgress is below 100, and a parameter absent from
        /// the list falls back to a throwaway one.
        /// </summary>
        private void CanFrameFormatParam_EventParamChanged(Parameter param)
        {
            Parameter empty = new Parameter();
            if (WorkingProgress != 100)
            {
                return;
            }
            Parameter baudRateParam = Parameters.FirstOrDefault(p => p.Puc == 0x100) ?? empty;
            Parameter interfaceParam = Parameters.FirstOrDefault(p => p.Puc == 0x112) ?? empty;
            if (interfaceParam.EnumIndex == 1)  // PEAK product is selected
            {
                baudRateParam.ParsedValue = param.EnumIndex == 1 ? "0x18DA28F1" : "7E5";
            }
        }

        /// <summary>
        /// Sets the access flags on each Parameter in place and returns a new list of those with at
        /// least one right. Admin uses AdminAccess and every other user uses OperatorAccess.
        /// Factory reset needs write access and a Default, so a writable parameter without a
        /// Default cannot be reset.
        /// </summary>
        private List<Parameter> FilterParamsByUser(List<Parameter> paramList, User user)
        {
            foreach (Parameter param in paramList)
            {
                ParamAccess access = (user == User.Admin) ? param.AdminAccess : param.OperatorAccess;

                param.CanWrite = access.HasFlag(ParamAccess.Write);
                param.CanRead = access.HasFlag(ParamAccess.Read);
                param.CanExecute = access.HasFlag(ParamAccess.Execute);
                param.CanResetFactory = param.CanWrite && param.Default != null;
            }
            return paramList.Where(param => param.CanWrite || param.CanRead || param.CanExecute).ToList();
        }
        #endregion
    }
}
