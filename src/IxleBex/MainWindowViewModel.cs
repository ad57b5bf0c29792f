/*
 * Drives the main window: it keeps the list of attached devices, the selected device, the pages
 * offered for that device and the page on screen, plus a capped history of log entries that the
 * user can step through. Connect and remove events from the device manager change DevList on the
 * UI dispatcher. DevList's CollectionChanged handler and the SelectedDev setter then rebuild
 * PageViewModels from the current user and the device's state. ChangeViewModel stops the old page
 * and starts the new one with the selected device, and falls back to the scanning page whenever
 * DevList is empty. Each listed device's PropertyChanged feeds DevPropertyChangedHandler, which
 * raises restart notices and rebuilds pages when the device state changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Messaging;
using Utils;
using Application = System.Windows.Application;

namespace IxleBex
{
    /// <summary>
    /// This primary view model that handles nearly all the applicaiton logic. A user selectable list of
    /// paged views is implemented through this viewmodel.
    /// </summary>
    class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Private fields
        /// <summary>
        /// Pages offered for the selected device, as built by GetPageViewModelList; null when the
        /// setter of SelectedDev receives null.
        /// </summary>
        private List<IPageViewModel> _pageViewModels;
        private IPageViewModel _currentPageViewModel;
        /// <summary>
        /// Log history capped at 999 entries by ShowLog, oldest first.
        /// </summary>
        private readonly List<LogItem> _logList = new List<LogItem>();
        /// <summary>
        /// Index of CurrentLog within _logList; -1 means the history is empty, which also disables
        /// both stepping commands.
        /// </summary>
        private int _logIdx = -1;
        private LogItem _currentLog;

        private ObservableCollection<IZalteroDev> _devList = new ObservableCollection<IZalteroDev>();
        private IZalteroDev _selectedDev;

        /// <summary>
        /// Starts as the operator icon, the same path the login handler sets for User.Operator.
        /// </summary>
        private string _iconPath = @"../Images/MainWindowView/bm_icon.png";

        private ICommand _changePageCommand;
        private ICommand _clearLogCommand;
        private ICommand _nextLogCommand;
        private ICommand _prevLogCommand;
        private ICommand _openUserManualCommand;
        private ICommand _reportIssueCommand;
        private ICommand _logFilesCommand;
        private ICommand _restartSoftwareCommand;
        private ICommand _changeUserCommand;

        #endregion

        public List<IPageViewModel> PageViewModels
        {
            get { return _pageViewModels; }
            private set { Set(ref _pageViewModels, value); }
        }

        public IPageViewModel CurrentPageViewModel
        {
            get { return _currentPageViewModel; }
            private set { Set(ref _currentPageViewModel, value); }
        }

        public LogItem CurrentLog
        {
            get { return _currentLog; }
            private set { Set(ref _currentLog, value); }
        }

        /// <summary>
        /// Read from the file version of the executing assembly each time the property is read.
        /// </summary>
        public string SoftwareVersion => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        public ObservableCollection<IZalteroDev> DevList
        {
            get { return _devList; }
            private set { Set(ref _devList, value); }
        }

        // selected device in combo list
        public IZalteroDev SelectedDev
        {
            get => _selectedDev;
            set
            {
                // Re-selecting the same device returns early, so notice lists are not swapped and
                // the page is not restarted.
                if (_selectedDev == value) return;

                // perform post and pre selection response to a change in the selected device
                var notifyVm = ViewModelLocator.Instance.NoticeVm;
                // The notices currently displayed are stored back into the device being left, so
                // each device keeps its own notice list across selection changes.
                if (_selectedDev != null)
                    _selectedDev.NoticeList = notifyVm.NoticeList;

                // A null device leaves the notice view with a null list.
                notifyVm.NoticeList = value?.NoticeList;

                // notice notifications related property renew must occur after notifyVm property set
                Set(ref _selectedDev, value);
                // update available page
                PageViewModels = _selectedDev == null ? null : GetPageViewModelList(UserManager.Instance.CurrentUser, _selectedDev);
                // Passing null keeps the current page if the new list still contains it, otherwise
                // the first page of the list is shown.
                ChangeViewModel(null);
            }
        }

        public string IconPath
        {
            get => _iconPath;
            set => Set(ref _iconPath, value);
        }

        // Whether the software restarted by start the new process
        public bool SoftwareRestarting { get; set; }

        public ICommand ChangePageCommand
        {
            get
            {
                // Created once on first read and cached; CanExecute rejects a null page.
                return _changePageCommand
                   ?? (_changePageCommand = new RelayCommand<IPageViewModel>(vm => ChangeViewModel(vm), vm => vm != null));
            }
        }

        public ICommand ClearLogCommand
        {
            get
            {
                return _clearLogCommand
                       ?? (_clearLogCommand = new RelayCommand(() =>
                       {
                           _logList.Clear();
                           _logIdx = -1;
                           CurrentLog = null;
                       }, () => _logList.Count > 0));
            }
        }

        public ICommand NextLogCommand
        {
            get
            {
                return _nextLogCommand
                       ?? (_nextLogCommand = new RelayCommand(() =>
                       {
                           // Example: with 3 entries and _logIdx 1, the index becomes 2 and entry
                           // 2 is shown; CanExecute then turns false because 2 is not below 3 - 1.
                           // The conditional keeps the index at the last entry if Execute runs
                           // anyway.
                           _logIdx = _logIdx < _logList.Count - 1 ? _logIdx + 1 : _logIdx;
                           CurrentLog = _logList[_logIdx];

                       }, () => _logIdx >= 0 && _logIdx < _logList.Count - 1));
            }
        }

        public ICommand PrevLogCommand
        {
            get
            {
                return _prevLogCommand
                    ?? (_prevLogCommand = new RelayCommand(() =>
                    {
                        // Mirror of NextLogCommand: at index 0 the index stays 0 and CanExecute is
                        // false.
                        _logIdx = _logIdx > 0 ? _logIdx - 1 : _logIdx;
                        CurrentLog = _logList[_logIdx];

                    }, () => _logIdx > 0));
            }
        }

        public ICommand OpenManualCommand
        {
            get
            {
                return _openUserManualCommand
                       ?? (_openUserManualCommand = new RelayCommand<string>((string fileName) =>
                        {
                            try
                            {
                                // The requested file name is appended to the Manual folder under
                                // the common application data folder and the path is handed to
                                // Process.Start; any exception is turned into an Error message for
                                // the dialog service instead of propagating.
                                string filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                              @"Lansalio Motorsports\ZALRONIX Device Manager\Manual\" + fileName);
                                Process.Start(filePath);
                            }
                            catch (Exception e)
                            {
                                Messenger.Default.Send(new Message { MsgType = Message.Type.Error, Brief = "Unable to open document " + fileName, Detail = e.Message });
                            }
                        }));
            }
        }

        public ICommand ReportIssueCommand
        {
            get
            {
                return _reportIssueCommand
                       ?? (_reportIssueCommand = new RelayCommand(() =>
                       {
                           IssueReportViewModel issueReportVm = new IssueReportViewModel();

                           // The log file is attached only when it exists, so the report can open
                           // with no attachment.
                           string logTxtPath = Path.Combine(FolderLocator.LogDir, "log.txt");
                           if (File.Exists(logTxtPath))
                               issueReportVm.AttachmentList.Add(logTxtPath);

                           // A Custom message makes the dialog service show the issue report view
                           // model in its own window.
                           var message = new Message
                           {
                               Brief = "Issue report",
                               MsgType = Message.Type.Custom,
                               CustomViewModel = issueReportVm,
                           };

                           Messenger.Default.Send(message);
                       }));
            }
        }

        public ICommand LogFilesCommand
        {
            get
            {
                return _logFilesCommand
                       ?? (_logFilesCommand = new RelayCommand(() =>
                       {
                           string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                        @"Lansalio Motorsports\ZALRONIX Device Manager\Logs");

                           Process.Start(logDir);
                       }));
            }
        }

        public ICommand RestartSoftwareCommand
        {
            get
            {
                return _restartSoftwareCommand
                       ?? (_restartSoftwareCommand = new RelayCommand(() =>
                       {
                           // Set before Shutdown so it is already true while the application shuts
                           // down.
                           SoftwareRestarting = true;
                           Application.Current.Shutdown();
                       }));
            }
        }

        public ICommand ChangeUserCommand
        {
            get
            {
                return _changeUserCommand
                       ?? (_changeUserCommand = new RelayCommand(() =>
                       {
                           // Toggles the level. Operator becomes Admin, and any other level
                           // becomes Operator.
                           UserManager.Instance.Login(UserManager.Instance.CurrentUser == User.Operator ? User.Admin : User.Operator);

                           // find whether it is in admin level
                           var hasNullDev = DevList.FirstOrDefault(dev => dev is NullDev);
                           // NullDev entry is present only for Admin: switching to Admin adds one
                           // if none exists, switching to Operator removes it.
                           var isAdminLevel = UserManager.Instance.CurrentUser == User.Admin;
                           if (isAdminLevel)
                           {
                               if (hasNullDev == null)
                               {
                                   // Adding raises CollectionChanged, which subscribes the new
                                   // entry to DevPropertyChangedHandler; when nothing was
                                   // selected, index 0 is selected, which is the NullDev if it was
                                   // the only entry.
                                   DevList.Add(new NullDev());
                                   if (SelectedDev == null)
                                       SelectedDev = DevList[0];
                               }
                           }
                           else
                           {
                               // Removing raises CollectionChanged, whose Remove branch moves the
                               // selection to another device or to null.
                               if (hasNullDev != null)
                                   DevList.Remove(hasNullDev);
                           }

                           // Saved because assigning PageViewModels does not move the page;
                           // ChangeViewModel(savedVm) keeps it only if the new user's list still
                           // offers it, otherwise the first page is shown. A null SelectedDev
                           // gives an empty list and therefore no page, unless DevList is empty.
                           var savedVm = CurrentPageViewModel;
                           PageViewModels = GetPageViewModelList(UserManager.Instance.CurrentUser, SelectedDev);    // this disable current page view
                           ChangeViewModel(savedVm);
                       }));
            }
        }
        #region Constructor and destructor
        /// <inheritdoc />
        public MainWindowViewModel()
        {
            // In the designer a single sample device is shown and no events are attached, nor is
            // the device manager started.
            if (IsInDesignMode)
            {
                DevList = new ObservableCollection<IZalteroDev>()
                {
                    new ZalronixDev(new SerialPortInfo {ComPortName = "COM5", Description = "USB Serial Port", DeviceId = "ZALRONIX5C0710A"})
                };
                SelectedDev = DevList[0];
                return;
            }

            // Change icon in response to user login changes
            UserManager.Instance.EventLogin += user => IconPath = user == User.Operator ? @"../Images/MainWindowView/bm_icon.png" : @"../Images/MainWindowView/bm_admin.png";

            // display log
            Logger.EventInfo += (_, e) => ShowLog(e.LogItem);
            // Info and error entries share one history; each new entry becomes the displayed one.
            Logger.EventError += (_, e) => ShowLog(e.LogItem);

            // Register firmware update process matching list

            _ = ViewModelLocator.Instance.ZalronixFirmwareUpdateVm;


            // Process the change of item in the zaltero device list. Select the first one.
            DevList.CollectionChanged += (_, e) =>
            {
                // On removal the selection is kept on a listed device with the same DeviceId as
                // the previous selection; if none matches the first device is chosen, and an empty
                // list clears the selection, which makes ChangeViewModel show the scanning page.
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    if (DevList.Count > 0)
                        SelectedDev = DevList.FirstOrDefault(d => d.DeviceId == SelectedDev?.DeviceId) ?? DevList[0];   // recover the selection
                    else
                        SelectedDev = null;
                }
                else if (e.Action == NotifyCollectionChangedAction.Add)
                {
                    // Unsubscribing before subscribing keeps a device that is added again from
                    // getting the handler twice.
                    foreach(var item in e.NewItems)
                    {
                        var dev = item as IZalteroDev;
                        dev.PropertyChanged -= DevPropertyChangedHandler;
                        dev.PropertyChanged += DevPropertyChangedHandler;
                    }
                }
            };

            // device connect event
            ZalronixDevMngr.Instance.EventDevConnected += addedDevList =>
            {
                // Invoke runs the block on the UI dispatcher and waits for it, because DevList and
                // the selection are bound to the window.
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    addedDevList.ForEach(dev =>
                    {
                        // Each new device is inserted at the front, so with several devices in one
                        // event the last one in addedDevList ends up at index 0.
                        DevList.Insert(0, dev);
                        Logger.Info("New ZALRONIX device " + dev.DevName + " (DID " + dev.DeviceId + ") detected", true);
                    });

                    // select newly added device or set to the first device when all detached devices are reattached
                    if (DevList.Count > 0)
                    {
                        // Selection moves only when there is none or the selected device is no
                        // longer listed; an existing valid selection, including the NullDev entry,
                        // is kept.
                        if (SelectedDev == null || !DevList.Contains(SelectedDev))
                            SelectedDev = DevList[0];
                    }

                    // bring up the software window
                    if (AppSetting.Instance.FocusOnConnected)
                    {
                        // Brings the main window to the foreground when the setting asks for it.
                        Application.Current.MainWindow.Activate();
                    }

                    // show a notification
                    if (AppSetting.Instance.DevConnNotification)
                    {
                        // Show notifications
                        var message = new Message
                        {
                            MsgType = Message.Type.Info,
                            Brief = "Zaltero device list changed",
                            Detail = "The following ZALRONIX device(s) has been connected:\n"
                        };

                        // One bulleted line per device, giving its name and DeviceId.
                        addedDevList.ForEach(dev => message.Detail += "● " + dev.DevName + " - " + dev.DeviceId + "\n");
                        Messenger.Default.Send(message);
                    }
                });
            };

            // device disconnect event
            ZalronixDevMngr.Instance.EventDevRemoved += removedDevList =>
            {
                DispatcherHelper.UIDispatcher.Invoke(() =>
                {
                    // Each Remove raises CollectionChanged, whose handler already reselects; the
                    // check below covers the case where the selection still ends up unlisted.
                    removedDevList.ForEach(dev => DevList.Remove(dev));

                    if (DevList.Count > 0)
                    {
                        if (SelectedDev == null || !DevList.Contains(SelectedDev))
                            SelectedDev = DevList[0];
                    }
                   

                    // show a notification
                    if (AppSetting.Instance.DevConnNotification)
                    {
                        // Show notifications
                        var message = new Message
                        {
                            MsgType = Message.Type.Warning,
                            Brief = "Zaltero device list changed",
                            Detail = "The following ZALRONIX device(s) has been disconnected:\n"
                        };

                        removedDevList.ForEach(dev => message.Detail += "● " + dev.DevName + " - " + dev.DeviceId + "\n");
                        Messenger.Default.Send(message);
                    }
                });

            };
           

            // show searching info
            CurrentPageViewModel = ViewModelLocator.Instance.ScanningVm;

            // Started last, after every handler above is attached, so devices reported by the
            // manager reach DevList.
            ZalronixDevMngr.Instance.Start();
            
        }


        /// <inheritdoc />
        public void Dispose()
        {
            // The shown page is stopped before the device manager, so it is no longer running
            // against a device when the manager stops.
            CurrentPageViewModel?.Stop();
            ZalronixDevMngr.Instance.Stop();
        }

        #endregion

        #region Private functions

        /// <summary>
        /// Chooses and starts a page. With no devices the scanning page is shown. Otherwise the
        /// requested page, or the current page when null is passed, is kept if PageViewModels
        /// contains it, else the first page is used. With a null or empty page list, no page is
        /// shown.
        /// </summary>
        private void ChangeViewModel(IPageViewModel viewModel)
        {
            // device list is empty, stop the open page and send scanning info page
            if (DevList.Count == 0)
            {
                CurrentPageViewModel?.Stop();
                CurrentPageViewModel = ViewModelLocator.Instance.ScanningVm;
                return;
            }
            
            if (PageViewModels != null && PageViewModels.Count > 0)
            {
                // Example: the setup page is showing and the device enters Bootloader, so the list
                // becomes info and firmware update; setup is not contained, so the info page is
                // shown.
                var basePageVm = viewModel ?? CurrentPageViewModel;
                var pageVmToDisplay = PageViewModels.Contains(basePageVm) ? basePageVm : PageViewModels[0];

                // enable page view associated with selected package
                PageViewModels.ForEach(vm => vm.IsActive = vm == pageVmToDisplay);

                // Stop runs even when the same page is chosen again, so that page is restarted
                // with the current SelectedDev.
                CurrentPageViewModel?.Stop();
                CurrentPageViewModel = pageVmToDisplay;
                CurrentPageViewModel?.Start(SelectedDev);
            }
            else
            {
                // Reached when the selected device offers no pages, for example when it is null or
                // of another type while devices are listed.
                CurrentPageViewModel = null;
            }
        }

        /// <summary>
        /// ZalronixDev always gets the info page. Application or Restarting adds setup and firmware
        /// update. Bootloader or LegacyFw adds firmware update only. NullDev gets enumeration and
        /// software setup. Any other device, or null, gives an empty list.
        /// </summary>
        private List<IPageViewModel> GetPageViewModelList(User user, IZalteroDev device)
        {
            // Returned unchanged for a null device or any type other than the two handled below.
            List<IPageViewModel> pvmList = new List<IPageViewModel>();

            if (device is ZalronixDev)
            {
                pvmList = new List<IPageViewModel>()
                {
                    ViewModelLocator.Instance.ZalronixDeviceInfoVm,
                };

                var zalronixDev = (ZalronixDev) device;

                // Restarting is treated like Application, so the setup page stays available during
                // a restart; any other state leaves only the info page.
                if (zalronixDev.DevState == DevState.Application || zalronixDev.DevState == DevState.Restarting)
                {
                    pvmList.Add(ViewModelLocator.Instance.Zalronix500DeviceSetupVm);
                    pvmList.Add(ViewModelLocator.Instance.ZalronixFirmwareUpdateVm);
                }
                else if (zalronixDev.DevState == DevState.Bootloader ||
                         zalronixDev.DevState == DevState.LegacyFw)
                {
                    pvmList.Add(ViewModelLocator.Instance.ZalronixFirmwareUpdateVm);
                }
            }
            else if (device is NullDev)
            {
                pvmList = new List<IPageViewModel>()
                {
                    ViewModelLocator.Instance.DeviceEnumerationVm,
                    ViewModelLocator.Instance.SoftwareSetupVm,
                };
            }
           
            return pvmList;
        }

        /// <summary>
        /// A new entry always jumps the view to the newest item, discarding any position reached
        /// with the previous and next commands.
        /// </summary>
        private void ShowLog(LogItem log)
        {
            CurrentLog = log;
            _logList.Add(CurrentLog);
            
            // Example: the 1000th entry is added, the oldest is removed, leaving 999 entries and
            // an index of 998.
            if (_logList.Count > 999) 
                _logList.RemoveAt(0);
            
            _logIdx = _logList.Count - 1;
        }

        /// <summary>
        /// Shared by every device added to DevList. It reacts to IsDirty becoming true on a
        /// ZalronixDev, and to a DevState change on the selected device.
        /// </summary>
        private void DevPropertyChangedHandler(object sender, PropertyChangedEventArgs e)
        {
            var dev = sender as IZalteroDev;

            if (e.PropertyName == nameof(dev.IsDirty) && (dev is ZalronixDev) && dev.IsDirty)
            {
                var zalronixDev = dev as ZalronixDev;

                // With notifications on, a notice offers a device restart. Its callback clears
                // IsDirty whichever option is chosen and resets the device only for Option1. With
                // notifications off, the flag is cleared at once. Clearing it cannot re-enter this
                // branch, which requires IsDirty to be true.
                if (AppSetting.Instance.DevDirtyNotification)
                {
                    var notice = new Notice
                    {
                        Severe = Notice.Severity.Warning,
                        Content = "Changes will take effect after the device is restarted",
                        Remark = "Click \"Restart device\" to restart the device and apply changes",
                        Options = new[] { "Restart device" },
                        Callback = async (_, option) =>
                        {
                            zalronixDev.IsDirty = false;

                            if (option == Notice.Result.Option1)
                            {
                                await zalronixDev.Commander.ResetDevAsync();
                            }
                        }
                    };

                    Messenger.Default.Send(notice);
                }
                else
                {
                    zalronixDev.IsDirty = false;
                }
            }

            // device state changes, renew page view list
            else if (dev is ZalronixDev && e.PropertyName == nameof(ZalronixDev.DevState) && dev == SelectedDev)
            {
                // Rebuilt on the thread that raised the event. The page is changed only when the
                // new list lacks the current page, so a page that is still offered keeps running.
                PageViewModels = GetPageViewModelList(UserManager.Instance.CurrentUser, dev);
                // A page that the new state no longer offers gives way, on the UI thread.
                if (!PageViewModels.Contains(CurrentPageViewModel))
                    DispatcherHelper.CheckBeginInvokeOnUI(() => ChangeViewModel(null));
            }
        }

        #endregion
    }
}
