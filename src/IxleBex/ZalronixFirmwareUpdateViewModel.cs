/*
 * Drives a firmware update page for a serial-connected device: it finds a firmware image, reads
 * its version from the file name, decides whether to suggest an update, and flashes the image
 * through an external command-line tool. Start and Stop bracket each visit to the page, opening
 * and closing the device's command channel and resetting the chosen device type. Firmware comes
 * from a cache filled from a cloud repository, from a built-in folder, or from a .bin or .zip file
 * the user picks, and RefreshVersionInfo turns the current choice into NewMainVersion and
 * ShouldUpdateMain. FlashFirmwareCommand runs UpdateFirmware on a worker thread, which checks
 * preconditions and asks for confirmations; UpdateFromFile then backs up settings, enters the
 * bootloader, programs, verifies, waits for the application and restores the settings.
 * FirmwareUpdateProgress doubles as the busy flag read by IsIdle, where 0 or 100 means idle.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace IxleBex
{
    class ZalronixFirmwareUpdateViewModel : ViewModelBase, IPageViewModel
    {
        /// <summary>
        /// Fixed page title; it also appears in the Start and Stop debug log lines.
        /// </summary>
        public string Name
        {
            get
            {
                return "Firmware Update";
            }
        }
        public string Description
        {
            get
            {
                return "Update firmware of ZALRONIX device";
            }
        }

        /// <summary>
        /// Relative image path for the page's icon.
        /// </summary>
        public string Avatar
        {
            get
            {
                return @"..\Images\FirmwareUpdate\firmware_update.png";
            }
        }

        /// <summary>
        /// Always false, so the page reports itself as not usable without a connected device.
        /// </summary>
        public bool ValidOnDisconnected
        {
            get
            {
                return false;
            }
        }

        public bool IsVisible
        {
            get
            {
                return true;
            }
        }

        private bool _isActive;
        public bool IsActive
        {
            get
            {
                return _isActive;
            }

            set
            {
                Set(ref _isActive, value);
            }
        }

        private bool _isMaximized;
        public bool IsMaximized
        {
            get
            {
                return _isMaximized;
            }

            set
            {
                Set(ref _isMaximized, value);
            }
        }

        /// <summary>
        /// Backing field for the device this page works on; Start sets it by casting, so it is null
        /// when the given device is not a ZalronixDev.
        /// </summary>
        private ZalronixDev _selectedDev;
        public ZalronixDev SelectedDev
        {
            get
            {
                return _selectedDev;
            }

            set
            {
                Set(ref _selectedDev, value);
            }
        }

        /// <summary>
        /// Progress of background checks such as the cloud check and identification, separate from
        /// FirmwareUpdateProgress; 100 means nothing is running, and IdentifyDevCommand refuses to
        /// start unless it is 100.
        /// </summary>
        private int _workingProgress = 100;
        public int WorkingProgress
        {
            get
            {
                return _workingProgress;
            }
            set
            {
                Set(ref _workingProgress, value);
            }
        }

        /// <summary>
        /// The two selectable firmware sources; _selectedFwSource starts at the enum's default
        /// value.
        /// </summary>
        private List<FirmwareSource> _fwSourceList = new List<FirmwareSource>(new FirmwareSource[] { FirmwareSource.BestKnown, FirmwareSource.Local });
        public List<FirmwareSource> FwSourceList
        {
            get
            {
                return _fwSourceList;
            }

            set
            {
                Set(ref _fwSourceList, value);
            }
        }

        /// <summary>
        /// Changing the source invalidates any picked local file, so the setter clears
        /// LocalMainPath and recomputes the version information, but only when the value actually
        /// changed.
        /// </summary>
        private FirmwareSource _selectedFwSource;
        public FirmwareSource SelectedFwSource
        {
            get
            {
                return _selectedFwSource;
            }

            set
            {
                if (Set(ref _selectedFwSource, value))
                {
                    LocalMainPath = "";
                    RefreshVersionInfo();
                }
            }
        }

        /// <summary>
        /// Full path of a user-picked .bin or .zip file; it is read only while the source is Local,
        /// and an empty or whitespace value keeps FlashFirmwareCommand disabled for that source.
        /// </summary>
        private string _localMainPath;
        public string LocalMainPath
        {
            get
            {
                return _localMainPath;
            }

            set
            {
                Set(ref _localMainPath, value);
            }
        }

        /// <summary>
        /// Version of the firmware that would be flashed, taken from a file name; null when no file
        /// is found or its name cannot be parsed, which turns off the version-based checks in
        /// CheckUpdateConditions.
        /// </summary>
        private Version _newMainVersion;
        public Version NewMainVersion
        {
            get
            {
                return _newMainVersion;
            }

            set
            {
                Set(ref _newMainVersion, value);
            }
        }

        /// <summary>
        /// True when RefreshVersionInfo finds the candidate firmware newer than the device's
        /// version, or the device runs legacy firmware; it drives the automatic update suggestion.
        /// </summary>
        private bool _shouldUpdateMain;
        public bool ShouldUpdateMain
        {
            get
            {
                return _shouldUpdateMain;
            }

            set
            {
                Set(ref _shouldUpdateMain, value);
            }
        }

        /// <summary>
        /// Device types offered for an explicit choice; GetCompatibleDeviceList fills it only when
        /// the device type is unknown.
        /// </summary>
        private List<ZalronixDevType> _compatibleDevTypes;
        public List<ZalronixDevType> CompatibleDevTypes
        {
            get
            {
                return _compatibleDevTypes;
            }

            set
            {
                Set(ref _compatibleDevTypes, value);
            }
        }

        /// <summary>
        /// User's choice of which type's firmware to flash; the setter copies it into
        /// SelectedDev.CompatibleDevType, and Stop puts the device's own type back.
        /// </summary>
        private ZalronixDevType _explicitDevType;
        public ZalronixDevType ExplicitDevType
        {
            get
            {
                return _explicitDevType;
            }

            set
            {
                // Only values below Unknown, the range GetCompatibleDeviceList offers, are
                // pushed to the device and trigger a refresh; other values are stored but change
                // nothing else. The local path is cleared because it was picked for the previous
                // type.
                if (Set(ref _explicitDevType, value) &&
                    (value < ZalronixDevType.Unknown))
                {
                    // SelectedDev is dereferenced without a null check here, so this setter
                    // depends on a device being selected whenever a type below Unknown is chosen.
                    SelectedDev.CompatibleDevType = ExplicitDevType;
                    LocalMainPath = string.Empty;
                    RefreshVersionInfo();
                }
            }
        }

        /// <summary>
        /// Set from outside the page; Start clears it after showing one suggestion, so the
        /// automatic prompt appears at most once per time it is set.
        /// </summary>
        public bool UpdateSuggestNeeded { get; set; }

        /// <summary>
        /// Starts at 100 so the page is idle; UpdateFirmware sets 1 to mark busy, the flashing
        /// steps raise it through 10, 15, up to 75, then 85 and 90, and it returns to 100 when the
        /// update ends, whether it succeeded or failed.
        /// </summary>
        private int _firmwareUpdateProgress = 100;
        public int FirmwareUpdateProgress
        {
            get
            {
                return _firmwareUpdateProgress;
            }
            set
            {
                if (Set(ref _firmwareUpdateProgress, value))
                {
                    // The setter can run on worker threads and inside the tool's output handler,
                    // so the requery is marshalled onto the UI thread with a blocking Invoke.
                    DispatcherHelper.UIDispatcher.Invoke(() =>
                    {
                        // re-raise the event CanExecuteChanged of FlashFirmwareCommand
                        CommandManager.InvalidateRequerySuggested();
                    });
                }
            }
        }

        /// <summary>
        /// Three-state result: null while no update has finished since the last start or reset,
        /// true after a successful flash, false after a failure.
        /// </summary>
        private bool? _isFirmwareUpdateOk;
        public bool? IsFirmwareUpdateOk
        {
            get
            {
                return _isFirmwareUpdateOk;
            }

            set
            {
                Set(ref _isFirmwareUpdateOk, value);
            }
        }

        /// <summary>
        /// Becomes true once the constructor's background cloud check ends, even if it failed, or
        /// at once when no internet is available; Start skips a second download while it is true.
        /// </summary>
        public bool FwCacheUpdated { get; private set; }

        #region Commands

        /// <summary>
        /// Lets the user pick a local firmware file whose name matches the selected device's
        /// firmware prefix.
        /// </summary>
        public ICommand SpecifyLocalMainCommand
        {
            get
            {
                if (_specifyLocalMainCommand == null)
                    _specifyLocalMainCommand = new RelayCommand
                    (
                        () =>
                        {
                            // create and configure dialog to select local firmware
                            OpenFileDialog dlg = new OpenFileDialog();
                            // For a prefix P the filter becomes "P-v*.bin;P-v*.zip", so the dialog
                            // lists only versioned files of the type chosen for flashing, which
                            // may differ from the connected type.
                            dlg.Title = "Select a firmware for " + SelectedDev.CompatibleDevName;
                            dlg.Filter = SelectedDev.CompatibleDevName + " firmware|" + SelectedDev.FwNamePrefix + "-v*.bin;" + SelectedDev.FwNamePrefix + "-v*.zip";

                            // open dialog for selecting existing file
                            if (dlg.ShowDialog() == true)
                            {
                                // The picked path is stored before the refresh so
                                // RefreshVersionInfo reads it; if the name turns out invalid,
                                // RefreshVersionInfo clears it again.
                                LocalMainPath = dlg.FileName;
                                RefreshVersionInfo();
                            }
                        },

                        () =>
                        {
                            // Picking a file needs an idle page and a known target type, because
                            // the dialog filter is built from that type's prefix.
                            return IsIdle() && SelectedDev != null &&
                                SelectedDev.CompatibleDevType != ZalronixDevType.Unknown;
                        }
                    );
                return _specifyLocalMainCommand;
            }
        }
        private ICommand _specifyLocalMainCommand;

        /// <summary>
        /// Starts a firmware update on a worker thread; the UI thread returns at once while
        /// UpdateFirmware runs its checks, prompts and flashing.
        /// </summary>
        public ICommand FlashFirmwareCommand
        {
            get
            {
                if (_flashFirmwareCommand == null)
                    _flashFirmwareCommand = new RelayCommand
                    (
                        () =>
                        {
                            // CanExecute does not check IsIdle, so this guard is what ignores a
                            // second start while an update is running. The screen is busy from
                            // here on, so a start before the worker runs is ignored too.
                            if (IsIdle())
                            {
                                // Setting 1 before the task starts makes IsIdle false at once,
                                // which also disables the commands that check IsIdle.
                                FirmwareUpdateProgress = 1;
                                Logger.Info(@"User starts firmware update");
                                Task.Run(() =>
                                {
                                    UpdateFirmware();
                                });
                            }
                        },

                        () =>
                        {
                            // Enabled when a device is selected, its state and target type are
                            // known, and a local path is present if the source is Local; the busy
                            // state is left to the guard inside the action.
                            return SelectedDev != null &&
                                ((SelectedFwSource != FirmwareSource.Local) || !string.IsNullOrWhiteSpace(LocalMainPath)) &&
                                SelectedDev.DevState != DevState.Unknown && SelectedDev.CompatibleDevType != ZalronixDevType.Unknown;
                        }
                    );
                return _flashFirmwareCommand;
            }
        }
        private ICommand _flashFirmwareCommand;

        /// <summary>
        /// Forces a fresh cloud download and version check, then tells the user whether an update
        /// is available.
        /// </summary>
        public ICommand CheckCloudFirmwareCommand
        {
            get
            {
                if (_checkCloudFirmwareCommand == null)
                    _checkCloudFirmwareCommand = new RelayCommand
                    (
                        () =>
                        {
                            // The whole check runs off the UI thread; WorkingProgress goes to 0
                            // during it and back to 100 at the end on both the success and the
                            // failure path.
                            Task.Run(() =>
                            {
                                // reset progress
                                WorkingProgress = 0;

                                // check and download firmware files 
                                Logger.Info("Checking for latest firmware on cloud...");
                                // The inner try lets a failed download fall through to a refresh
                                // based on whatever is already cached; the outer try catches
                                // failures in the refresh, the suggestion or the messages.
                                try
                                {
                                    try
                                    {
                                        CheckAndDownloadCloudFirmware();
                                    }
                                    catch (Exception exc)
                                    {
                                        Logger.Error(exc, "Failed to download latest firmware from cloud");
                                    }

                                    // update version info, check if device should be updated the latest firmware
                                    RefreshVersionInfo();

                                    // reset progress
                                    WorkingProgress = 100;

                                    // Three outcomes: a newer version or legacy firmware leads to
                                    // the update prompt, an unknown device version leads to a
                                    // warning, and otherwise the user is told the device is
                                    // current.
                                    if (ShouldUpdateMain)
                                        SuggestUpdate();
                                    else if (SelectedDev.FirmwareVer == null)
                                        Messenger.Default.Send(new Utils.Message()
                                        {
                                            MsgType = Utils.Message.Type.Warning,
                                            Brief = "Firmware version unknown",
                                            Detail = "Firmware version of device " + SelectedDev.DeviceId + " is undetermined. Please update its firmware to the latest version."
                                        });
                                    else
                                    {
                                        Logger.Info("Device " + SelectedDev.DeviceId + " is already running the latest firmware.");

                                        Messenger.Default.Send(new Utils.Message()
                                        {
                                            MsgType = Utils.Message.Type.Info,
                                            Brief = "Firmware up-to-dated",
                                            Detail = "Device " + SelectedDev.DeviceId + " is already running the latest firmware."
                                        });
                                    }
                                }
                                catch (Exception exc)
                                {
                                    Logger.Error(exc, "Failed to check latest firmware from cloud");
                                }
                                WorkingProgress = 100;
                            });
                        },

                        () =>
                        {
                            // Only meaningful for the BestKnown source, because a local file is
                            // not compared against the cloud.
                            return IsIdle() && SelectedDev != null && SelectedFwSource == FirmwareSource.BestKnown;
                        }
                    );
                return _checkCloudFirmwareCommand;
            }
        }
        private ICommand _checkCloudFirmwareCommand;

        /// <summary>
        /// Identifies a device whose type is still unknown, then recomputes which firmware applies
        /// to it.
        /// </summary>
        public ICommand IdentifyDevCommand
        {
            get
            {
                if (_identifyDevCommand == null)
                    _identifyDevCommand = new RelayCommand
                    (
                        () =>
                        {
                            // Does nothing when the type is already known or another background
                            // task holds WorkingProgress below 100.
                            if (SelectedDev.DevType == ZalronixDevType.Unknown && WorkingProgress == 100)
                            {
                                Logger.Info("Start identifying the selected device");

                                Task.Run(() =>
                                {
                                    // reset progress
                                    WorkingProgress = 0;

                                    // identify connected device 
                                    SelectedDev.IdentifyDev();

                                    // update version info
                                    RefreshVersionInfo();

                                    // reset progress
                                    WorkingProgress = 100;

                                    // Identification can change the device type and state, which
                                    // the CanExecute checks read, so the buttons are re-evaluated
                                    // on the UI thread.
                                    DispatcherHelper.UIDispatcher.Invoke(() =>
                                    {
                                        // Notify CanExecute command to repaint buttons
                                        CommandManager.InvalidateRequerySuggested();
                                    });
                                });
                            }
                        },

                        () =>
                        {
                            return SelectedDev != null;
                        }
                    );
                return _identifyDevCommand;
            }
        }
        private ICommand _identifyDevCommand;

        #endregion

        /// <summary>
        /// At design time, sets sample values so the designer shows a populated page; at run time,
        /// starts filling the firmware cache in the background.
        /// </summary>
        public ZalronixFirmwareUpdateViewModel()
        {
            // initial state for design-time
            if (IsInDesignMode)
            {
                // Sample values used only by the designer; the early return keeps design time away
                // from the network and the file system.
                SelectedDev = new ZalronixDev(new SerialPortInfo() { ComPortName = "COM5", Description = "USB Serial Port", DeviceId = "ZALRONIX5C0710A" });
                SelectedDev.FirmwareVer = new Version(1, 2, 3, 3);
                SelectedDev.CompatibleDevType = ZalronixDevType.ZALRONIX500v3CAN;
                SelectedFwSource = FirmwareSource.BestKnown;
                NewMainVersion = new Version(1, 2, 3, 4);
                ShouldUpdateMain = true;
                FirmwareUpdateProgress = 100;
                return;
            }

            // The cloud download runs on a worker thread so building the page does not wait on the
            // network; FwCacheUpdated tells Start whether that work has already run.
            if (MiscUtils.IsInternetAvailable())
                Task.Run(() =>
                {
                    // check and download firmware files from cloud server
                    try
                    {
                        CheckAndDownloadCloudFirmware();
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc, "Failed to download latest firmware from cloud");
                    }
                    FwCacheUpdated = true;
                });
            else
                FwCacheUpdated = true;
        }

        /// <summary>
        /// Called when the page is shown: takes the device, opens its command channel, resets the
        /// page state, then refreshes version info and may suggest an update.
        /// </summary>
        public void Start(IZalteroDev device)
        {
            Logger.Debug(@"Start " + Name + " screen");

            // A device that is not a ZalronixDev leaves SelectedDev null, and the commands'
            // CanExecute checks then keep the buttons disabled.
            SelectedDev = device as ZalronixDev;
            if (SelectedDev != null)
                SelectedDev.Commander.Open();          // pause updating device params            

            // initialize this screen
            IsFirmwareUpdateOk = null;
            // Resetting to 100 marks the page idle and clears any earlier result, so each visit
            // starts fresh.
            FirmwareUpdateProgress = 100;
            LocalMainPath = string.Empty;
            // The list must be built before ExplicitDevType is set, since the combo box bound to
            // it offers only these types.
            CompatibleDevTypes = GetCompatibleDeviceList(SelectedDev);
            // When the device type is known and equal to the stored value, Set reports no change
            // and the device is not touched; an Unknown type is stored but, being not below
            // Unknown, triggers no refresh.
            ExplicitDevType = SelectedDev?.DevType ?? ZalronixDevType.Unknown;

            // wait a little while to ensure the device param connection has been terminated
            Thread.Sleep(100);

            // refresh busy buttons after
            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                // re-raise the event CanExecuteChanged of FlashFirmwareCommand
                CommandManager.InvalidateRequerySuggested();
            });

            // check if internet is available
            if (MiscUtils.IsInternetAvailable())
                Task.Run(() =>
                {
                    // The download happens here only if the constructor's check has not finished
                    // yet; the version refresh below runs either way.
                    try
                    {
                        // check and download firmware files if needed
                        if (!FwCacheUpdated)
                            CheckAndDownloadCloudFirmware();
                    }
                    catch (Exception exc)
                    {
                        Logger.Error(exc, "Failed to download latest firmware from cloud");
                    }

                    // update version info, check if device should be updated the latest firmware
                    RefreshVersionInfo();

                    // automatically suggest firmware update at the begininng
                    if (UpdateSuggestNeeded && ShouldUpdateMain && IsActive)
                    {
                        // The prompt appears only while the page is active, so a background finish
                        // after the user has left does not ask about an update.
                        SuggestUpdate();
                        UpdateSuggestNeeded = false;       // Reset update suggestion
                    }
                });
            else
            {
                // update version info, check if device should be updated the latest firmware
                RefreshVersionInfo();

                // automatically suggest firmware update at the begininng
                if (UpdateSuggestNeeded && ShouldUpdateMain && IsActive)
                {
                    // Same suggestion logic as the online path, run on the calling thread because
                    // there is no download to wait for.
                    SuggestUpdate();
                    UpdateSuggestNeeded = false;       // Reset update suggestion
                }
            }
        }

        /// <summary>
        /// Called when the page is left: undoes any explicit type choice on the device and closes
        /// the command channel opened by Start.
        /// </summary>
        public void Stop()
        {
            Logger.Debug(@"Stop " + Name + " screen");

            // Revert the explicit type value
            if (SelectedDev != null) SelectedDev.CompatibleDevType = SelectedDev.DevType;

            // Start and Stop are meant to be paired, because Start opens the channel and only this
            // call closes it outside of a flash.
            if (SelectedDev != null)
                SelectedDev?.Commander.Close();
        }

        /// <summary>
        /// Runs on a worker thread: checks conditions, flashes the chosen file, then re-reads the
        /// device and refreshes the page whether the flash succeeded or failed.
        /// </summary>
        private void UpdateFirmware()
        {
            // check conditions for the firmware update
            try
            {
                // Each condition failure or declined prompt arrives here as an exception whose
                // message is shown to the user.
                CheckUpdateConditions(SelectedDev);
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Firmware update cannot be started for device " + SelectedDev.DeviceId);
                Messenger.Default.Send(new Utils.Message()
                {
                    MsgType = Utils.Message.Type.Error,
                    Brief = "Firmware update cannot be started",
                    Detail = exc.Message
                });

                // no need to restore device params because no change to device has been made; the
                // screen is idle again
                FirmwareUpdateProgress = 100;
                return;
            }

            // The result is reset only after the checks pass, so a cancelled update leaves the
            // previous result visible.
            IsFirmwareUpdateOk = null;
            FirmwareUpdateProgress = 1;
            // FirmwareUpdating stays true for the whole flash and is cleared after the catch, even
            // when the update fails.
            SelectedDev.FirmwareUpdating = true;

            // program new firmware and set up params
            try
            {
                // determine path to the firmware
                string fullName;

                // For BestKnown the file comes from GetFirmwareFromCache, the same lookup
                // CheckUpdateConditions has just required to return a file.
                if (SelectedFwSource == FirmwareSource.Local)   // specified firmware file
                    fullName = LocalMainPath;
                else
                    fullName = GetFirmwareFromCache(SelectedDev);

                // do flash firmware
                Logger.Info("Updating Main firmware " + fullName + " for ZALRONIX device " + SelectedDev.DevName);
                // Any exception from the flashing steps skips the success handling below and goes
                // to the catch, which sets IsFirmwareUpdateOk to false.
                UpdateFromFile(SelectedDev, fullName);

                // device is now programmed with valid firmware, now clear all previous bootloader notices
                ViewModelLocator.Instance.NoticeVm.ClearAllNotices();

                // Set only after UpdateFromFile returns, which means programming, verification and
                // the restart into application mode have all passed.
                IsFirmwareUpdateOk = true;
                Logger.Info("Firmware update for ZALRONIX device " + SelectedDev.DeviceId + " has been done successfully");

                // notify users about the firmware update success
                Messenger.Default.Send(new Utils.Message()
                {
                    MsgType = Utils.Message.Type.Info,
                    Brief = "Firmware update done",
                    Detail = "ZALRONIX device " + SelectedDev.DeviceId + " has been updated successfully"
                });
            }
            catch (Exception exc)
            {
                // firmware update has been failed
                IsFirmwareUpdateOk = false;

                // The device may be left in bootloader mode or with partly restored settings, so
                // the code after the catch re-reads the device instead of assuming its state.
                Logger.Error(exc, "Error updating firmware for ZALRONIX device " + SelectedDev.DeviceId);

                // notify users about the firmware update failure
                Messenger.Default.Send(new Utils.Message()
                {
                    MsgType = Utils.Message.Type.Error,
                    Brief = "Error updating firmware",
                    Detail = exc.Message
                });

                // at this point, device params are changed or in undetermined state, cannot be restored
            }

            // This cleanup runs after both outcomes: it marks the page idle, refreshes the device
            // info, rebuilds the type list and resets the explicit type, then recomputes the
            // version comparison against the new firmware.
            FirmwareUpdateProgress = 100;
            SelectedDev.FirmwareUpdating = false;
            SelectedDev.ReadDevInfo();
            CompatibleDevTypes = GetCompatibleDeviceList(SelectedDev);
            ExplicitDevType = SelectedDev.DevType;
            RefreshVersionInfo();

            DispatcherHelper.UIDispatcher.Invoke(() =>
            {
                // re-raise the event CanExecuteChanged of FlashFirmwareCommand
                CommandManager.InvalidateRequerySuggested();
            });
        }

        private void CheckUpdateConditions(ZalronixDev device)
        {
            // With BestKnown, neither the cache nor the built-in folder holds a file for the
            // target type.
            if ((SelectedFwSource == FirmwareSource.BestKnown) && (GetFirmwareFromCache(device) == null))
                throw new GenericExc(@"No valid firmware is found for the selected ZALRONIX device.
Please select other firmware source and manually specify the firmware file.");

            if (SelectedFwSource == FirmwareSource.Local)
            {
                // check existence of the specified firmware
                if (!File.Exists(LocalMainPath))
                    throw new GenericExc(@"The given firmware path is invalid.

Please specify another firmware path and perform the update again.");

                // The local file is checked again here because it may have been moved or renamed
                // since it was picked.
                string fileName = Path.GetFileName(LocalMainPath);

                // check if the firmware is the valid one for the device
                if (!fileName.StartsWith(SelectedDev.FwNamePrefix))
                    throw new GenericExc(@"The selected firmware file is not a valid firmware for " + SelectedDev.DevName + @".

Its name must be prefixed with """ + SelectedDev.FwNamePrefix + @""".");

                // check firmware name if it is inside a zip archive
                if (Path.GetExtension(fileName) == ".zip")
                    using (ZipArchive archive = ZipFile.OpenRead(LocalMainPath))
                    {
                        // Only the first matching entry counts; UpdateFromFile and
                        // RefreshVersionInfo pick their entry the same way, so all three see the
                        // same file.
                        ZipArchiveEntry firmwareEntry = archive.Entries.FirstOrDefault(e => e.Name.StartsWith(SelectedDev.FwNamePrefix));
                        if (firmwareEntry == null)
                            throw new GenericExc(@"No valid firmware found for " + SelectedDev.DevName + @" inside the given zip archive.

Name of a valid firmware must be prefixed with """ + SelectedDev.FwNamePrefix + @""".");
                    }
            }

            // Make sure user wants to program a device with a different firmware
            if (device.CompatibleDevType != device.DevType)
            {
                // The answer comes through a callback; confirmed stays false, and the update is
                // cancelled, unless the callback has run by the time Send returns.
                bool confirmed = false;
                Messenger.Default.Send(new Utils.Message()
                {
                    MsgType = Utils.Message.Type.QueryWarning,
                    Brief = "Warning",
                    Detail = @"Are you sure you want to program firmware of " + device.CompatibleDevName + @" onto " + device.DevName + " device?",
                    QueryOptions = new string[] { "Yes, continue", "No, cancel" },
                    Callback = (Utils.Message.Result result) =>
                    {
                        // QueryOption1 is the first entry of QueryOptions, here the option to
                        // continue.
                        confirmed = (result == Utils.Message.Result.QueryOption1);
                    }
                });

                if (!confirmed)
                    throw new GenericExc("Firmware update has been cancelled");
            }

            // check if firmware can be downgraded
            if ((device.FirmwareVer != null) && (NewMainVersion != null) && 
                (device.FirmwareVer >= new Version("2.4.0.0")) && (NewMainVersion < new Version("2.4.0.0")))
                throw new GenericExc(string.Format("Downgrading the firmware from version {0} to version {1} is not allowed.\n\n", device.FirmwareVer, NewMainVersion) +
                    "That would permanently remove some important information stored in the device.");

            if ((device.FirmwareVer != null) && (NewMainVersion != null))
            {
                if (device.FirmwareVer > NewMainVersion)        // Warn to downgrade device firmware
                {
                    bool confirmed = false;
                    Messenger.Default.Send(new Utils.Message()
                    {
                        MsgType = Utils.Message.Type.QueryWarning,
                        Brief = "Warning",
                        Detail = "Firmware version of device \"" + device.DevName + "\" is higher than that of the specified firmware.\n\n" +
                            "Are you sure you want to downgrade the device?",
                        QueryOptions = new string[] { "Yes, downgrade the device", "No, cancel" },
                        Callback = (Utils.Message.Result result) =>
                        {
                            confirmed = (result == Utils.Message.Result.QueryOption1);
                        }
                    });

                    if (!confirmed)
                        throw new GenericExc("Firmware update has been cancelled");
                }
                else if (device.FirmwareVer == NewMainVersion)      // Warn to reprogram device firmware
                {
                    bool confirmed = false;
                    Messenger.Default.Send(new Utils.Message()
                    {
                        MsgType = Utils.Message.Type.QueryWarning,
                        Brief = "Warning",
                        Detail = "Firmware version of device \"" + device.DevName + "\" is same as that of the specified firmware.\n\n" +
                            "Are you sure you want to reprograme the device?",
                        QueryOptions = new string[] { "Yes, reprogram the device", "No, cancel" },
                        Callback = (Utils.Message.Result result) =>
                        {
                            confirmed = (result == Utils.Message.Result.QueryOption1);
                        }
                    });

                    if (!confirmed)
                        throw new GenericExc("Firmware update has been cancelled");
                }
            }

            // This check comes last, so a device in bootloader mode gets this warning after any
            // version prompts.
            if (device.DevState == DevState.Bootloader)
            {
                bool confirmed = false;
                Messenger.Default.Send(new Utils.Message()
                {
                    MsgType = Utils.Message.Type.QueryWarning,
                    Brief = "Warning",
                    Detail = "Updating the device while it is in Bootloader mode will reset all device settings to default values.\n\n" +
                        "Do you want to continue the firmware update?",
                    QueryOptions = new string[] { "Yes, continue updating", "No, cancel" },
                    Callback = (Utils.Message.Result result) =>
                    {
                        confirmed = (result == Utils.Message.Result.QueryOption1);
                    }
                });

                if (!confirmed)
                    throw new GenericExc("Firmware update has been cancelled");
            }
        }       

        /// <summary>
        /// Flashes fullName onto the device in six steps, raising FirmwareUpdateProgress from 1 to
        /// 90; every failure is thrown as an exception and left to the caller to report.
        /// </summary>
        private void UpdateFromFile(ZalronixDev device, string fullName)
        {
            FirmwareUpdateProgress = 1;
            
            // decompress the new firmware if it is a zip file
            if (Path.GetExtension(fullName) == ".zip")
            {
                // decompress the new firmware to a temporary file
                Logger.Info("Decompressing the firmware");
                // GetTempFileName creates an empty file, which is why the extraction below passes
                // true to overwrite it.
                string firmwarePath = Path.GetTempFileName();
                using (ZipArchive archive = ZipFile.OpenRead(fullName))
                {
                    ZipArchiveEntry firmwareEntry = archive.Entries.FirstOrDefault(e => e.Name.StartsWith(device.FwNamePrefix));
                    if (firmwareEntry == null)
                        throw new GenericExc("No valid firmware found for " + device.DevName + @" inside the given zip archive.

Name of a valid firmware must be prefixed with """ + device.FwNamePrefix + @""".");

                    // The archive entry is written to the temporary file, and the external tool is
                    // later given that plain file instead of the archive.
                    firmwareEntry.ExtractToFile(firmwarePath, true);
                }

                // From here on fullName is the extracted file, so validation, programming and
                // verification all use the inner image.
                fullName = firmwarePath;
            }

            // validate the firmware before starting the upgrade in application mode
            if (device.DevState == DevState.Application)
            {
                Logger.Info("Validating the firmware file");
                // Parsing and the version match are done only in application mode; a device
                // already in bootloader mode is flashed without them.
                ZalronixFirmware zalronixFirmware = new ZalronixFirmware(fullName);
                if (!zalronixFirmware.IsValid)
                    throw new GenericExc("Failed to parse the selected firmware file. It could be corrupt.");

                // NewMainVersion was read from the file name, or from the entry name for an
                // archive, so a file renamed to claim another version is rejected here; with
                // NewMainVersion null, this comparison also fails.
                if (zalronixFirmware.Revision != NewMainVersion)
                    throw new GenericExc(@"Version of the firmware contained in the selected file does not match with the file name:

" + string.Format("● Version in the file name: {0}\n", NewMainVersion) +
    string.Format("● Version of the firmware data: {0}\n", zalronixFirmware.Revision));
            }

            /* STEP 1: Backup device settings
             * ================================================================================= */
            List<Parameter> currentParams = null;
            // Settings can only be read from a running application, so a device in another mode
            // gets no backup and no restore; a null result from Load has the same effect.
            if (device.DevState == DevState.Application)    // device should be in Application if applicable
                currentParams = DeviceParams.Load(device.Commander.ServerProjectId, device.Commander.ServerVariantId)?.ParamList;
            if (currentParams != null)
            {
                Logger.Info("Backing up device settings");
                int numParamsBackup = 0;
                currentParams.ForEach(param =>
                {
                    // Each parameter whose read returns Ok gets the raw bytes stored on it and is
                    // counted; the count is only used for the log line.
                    if (device.Commander.ReadParam(param.Puc, out byte[] content) == CmdResult.Ok)
                    {
                        param.RawValue = content;
                        numParamsBackup++;
                    }
                });
                Logger.Debug($"{numParamsBackup} / {currentParams.Count} settings have been backed up");
            }
            FirmwareUpdateProgress = 10;


            /* STEP 2: Switching the device into Bootloader mode
             * ================================================================================= */
            Logger.Info("Switching the device into Bootloader mode");

            // The state is set by hand right after the switch so later checks, such as the
            // bootloader warning path, see the new mode.
            device.EnterBootloader();
            device.DevState = DevState.Bootloader;
            ViewModelLocator.Instance.NoticeVm.ClearAllNotices();    
            
            FirmwareUpdateProgress = 15;
            // The channel is closed so the external tool can open the same port itself; it is
            // reopened only after verification succeeds.
            device.Commander.Close();       // close in order to allow fw-bmsp communication


            /* STEP 3: Program the firmware
             * ================================================================================= */
            Logger.Info("Burning firmware onto the device");

            // start firmware programming with fw-bmsp tool
            Process programProcess = new Process();
            // The tool receives the port name and the quoted firmware path, and the quotes keep
            // paths that contain spaces intact.
            programProcess.StartInfo.FileName = @"Resources/fw-bmsp.exe";
            programProcess.StartInfo.Arguments = "--port=" + device.DataLink.Port.ComPortName + " -e -w \"" + fullName + "\"";

            // Redirect standard outputs
            programProcess.StartInfo.UseShellExecute = false;
            programProcess.StartInfo.CreateNoWindow = true;
            programProcess.StartInfo.RedirectStandardOutput = true;
            // Runs on a background thread for each output line; the first "digits%" token is
            // scaled into the 15 to 75 band, for example 50% gives 15 + 3000 / 100 = 45 and 33%
            // gives 15 + 1980 / 100 = 34 through integer division.
            programProcess.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    Logger.Debug(e.Data);

                    Regex regExp = new Regex(@"\d+\%");
                    var matchStr = regExp.Match(e.Data).Value;

                    if (!string.IsNullOrEmpty(matchStr))
                    {
                        // parse status
                        int ratio = int.Parse(matchStr.Trim('%'));

                        // update progress
                        FirmwareUpdateProgress = 15 + ratio * 60 / 100;
                    }
                }
            };

            // start fw-bmsp for programming the device
            programProcess.Start();
            // Asynchronous reading must begin after Start, and the WaitForExit overload without a
            // timeout also waits until the redirected output has been fully delivered to the
            // handler.
            programProcess.BeginOutputReadLine();
            programProcess.WaitForExit();

            // Exit if program failed
            if (programProcess.ExitCode != 0)
                throw new GenericExc("Failed to burn the firmware onto the device");


            /* STEP 4: Verify programmed firmware
             * ================================================================================= */
            Logger.Info("Verifying the programmed firmware");

            // Second run of the same tool, this time verifying against the same file and port; its
            // output is only logged and does not move the progress.
            Process verifyProcess = new Process();
            verifyProcess.StartInfo.FileName = @"Resources/fw-bmsp.exe";
            verifyProcess.StartInfo.Arguments = "--port=" + device.DataLink.Port.ComPortName + " -v \"" + fullName + "\" -R";

            // Redirect standard outputs
            verifyProcess.StartInfo.UseShellExecute = false;
            verifyProcess.StartInfo.CreateNoWindow = true;
            verifyProcess.StartInfo.RedirectStandardOutput = true;
            verifyProcess.OutputDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                    Logger.Debug(e.Data);
            };

            // start fw-bmsp for verifying the device
            verifyProcess.Start();
            // A non-zero exit code stops the update before the channel is reopened, so the device
            // stays with the tool's last state.
            verifyProcess.BeginOutputReadLine();
            verifyProcess.WaitForExit();

            // Exit if verification failed
            if (verifyProcess.ExitCode != 0)
                throw new GenericExc("Verifying the burned firmware failed");

            // Reopen the device
            device.Commander.Open();


            /* STEP 5: Starting the device in Application mode
             * ================================================================================= */
            Logger.Info("Starting the new firmware");

            // wait for the device to run in Application mode
            FirmwareUpdateProgress = 85;
            // The device must report application mode within the 10000 limit given to
            // WaitForDeviceState, otherwise the update counts as failed and no settings are
            // restored.
            if (device.Commander.WaitForDeviceState(DevState.Application, 10000) != DevState.Application)
                throw new GenericExc("The ZALRONIX device " + device.DeviceId + " fails to be up and running");


            /* STEP 6: Restoring device settings
             * ================================================================================= */
            FirmwareUpdateProgress = 90;
            // Every backed-up parameter is written back, and the values are made permanent only
            // when at least one write succeeds; the success log appears only when the save also
            // succeeds.
            if (currentParams != null)
            {
                Logger.Info("Restoring device settings");
                int numParamsRestored = 0;
                currentParams.ForEach(param =>
                {
                    if (device.Commander.WriteParam(param.Puc, param.RawValue) == CmdResult.Ok)
                        numParamsRestored++;
                });
                if (numParamsRestored > 0)
                    if (device.Commander.SaveParams() == CmdResult.Ok)
                        Logger.Debug($"{numParamsRestored} / {currentParams.Count} settings have been restored successfully");
            }
        }

        /// <summary>
        /// Lists every type from ZALRONIX500v2CAN_R1 up to but excluding Unknown, and only when
        /// the device type is Unknown; a known type, or no device, gets an empty list. Relies on the
        /// enum values in that range being contiguous.
        /// </summary>
        private List<ZalronixDevType> GetCompatibleDeviceList(ZalronixDev device)
        {
            List<ZalronixDevType> devTypes = new List<ZalronixDevType>();

            if (device?.DevType == ZalronixDevType.Unknown)
                for (ZalronixDevType devType = ZalronixDevType.ZALRONIX500v2CAN_R1; devType < ZalronixDevType.Unknown; devType++)
                    devTypes.Add(devType);

            return devTypes;
        }

        /// <summary>
        /// Returns the last matching .bin enumerated from the cache folder, otherwise from the
        /// built-in folder, or null when neither has one. RefreshVersionInfo performs the same
        /// lookup inline, so both must stay in step for NewMainVersion to describe the file that is
        /// flashed. Directory.EnumerateFiles throws when a folder does not exist.
        /// </summary>
        private string GetFirmwareFromCache(ZalronixDev device)
        {
            // define cached and default firmware folders
            string cachedFolder = FolderLocator.CacheMainZalronixFirmware;
            string builtInFolder = FolderLocator.DefaultMainZalronixFirmware;

            // use firmware from the cache folder in priority
            string firmwareFile = Directory.EnumerateFiles(cachedFolder, device.FwNamePrefix + "*.bin").LastOrDefault();

            // otherwise, use default firmware if available
            if (firmwareFile == null)
                firmwareFile = Directory.EnumerateFiles(builtInFolder, device.FwNamePrefix + "*.bin").LastOrDefault();

            return firmwareFile;
        }

        /// <summary>
        /// Called in the background from the constructor, Start and the check command. Exceptions
        /// propagate to those callers, which log them and carry on with whatever is cached. A file
        /// is downloaded only when its exact name is missing from the cache. One call runs at a
        /// time, so two callers never delete and download the same cache files together.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void CheckAndDownloadCloudFirmware()
        {
            // get list of firmware files
            GitHubHelper gitHub = new GitHubHelper(GitHubHelper.DorroTorPat);
            // Lists the .bin files of the firmware folder in the cloud repository; each entry's
            // Name is a bare file name that is reused as the cache file name.
            var fwFiles = gitHub.GetFileList("DorroTor", "ZALRONIX500CAN", "main", "binaries", ".bin");

            // iterate the list of firmware files in the cloud
            fwFiles.ForEach(zalronixFw =>
            {
                // extract firmware name:file name like ZALRONIX500v3CAN-v1.1.6-16062023
                string fwName = zalronixFw.Name;

                // extract firmware version
                Regex regExp = new Regex(@"\d+(\.\d+)+");
                // Worked example from the name above: "ZALRONIX500v3CAN-v1.1.6-16062023" gives "1.1.6",
                // because "500" and "3" have no dot after them. The prefix then becomes
                // "ZALRONIX500v3CAN". A name without "-v" right before the version makes IndexOf return
                // -1 and Remove throw, which ends the whole check.
                string fwVersion = regExp.Match(fwName).Value;

                // get name prefix of the firmware file
                string fwNamePrefix = fwName.Remove(fwName.IndexOf("-v" + fwVersion, StringComparison.InvariantCultureIgnoreCase));

                // firmware cache and check if the file already exists
                string fwCacheFolder = FolderLocator.CacheMainZalronixFirmware;

                // clean old firmware files if any
                List<string> sameTypeFwFiles = Directory.EnumerateFiles(fwCacheFolder, fwNamePrefix + "*.bin").ToList();
                // Two or more cached files for one prefix are all deleted, so the exact-name check
                // that follows finds nothing and the listed file is downloaded again; for example,
                // cached v1.1.5 and v1.1.6 with v1.1.6 listed leaves only a new v1.1.6.
                if (sameTypeFwFiles.Count >= 2)
                    sameTypeFwFiles.ForEach(file =>
                    {
                        Logger.Debug("Deleting old cached firmware " + file);
                        File.Delete(file);
                    });

                // check if firmware exists in the cache folder
                if (Directory.EnumerateFiles(fwCacheFolder, fwName).Count() == 0)
                {
                    // delete outdated firmware files if any
                    Directory.EnumerateFiles(fwCacheFolder, fwNamePrefix + "*.bin").ToList().ForEach(file =>
                    {
                        // A missing listed name first removes any remaining file of the same
                        // prefix, so after a successful download only the listed file matches that
                        // prefix.
                        Logger.Debug("Deleting old cached firmware " + file);
                        File.Delete(file);
                    });

                    // if no need to use cached version, then download from cloud server
                    Logger.Info("Downloading ZALRONIX firmware " + fwName + " from cloud");

                    // get full path of the firmware file
                    string firmwarePath = Path.Combine(fwCacheFolder, fwName);

                    // download the requested firmware file
                    gitHub.DownloadFile("DorroTor", "ZALRONIX500CAN", "main", "binaries/" + fwName, firmwarePath);

                    // A failed download throws out of ForEach, which skips the remaining files and
                    // the final log line.
                    Logger.Debug("Cloud firmware " + fwName + " has been downloaded successfully");
                }
            });

            Logger.Info("Checking ZALRONIX firmware from cloud done");
        }

        /// <summary>
        /// Recomputes NewMainVersion and ShouldUpdateMain for the current source and device; it is
        /// called after every change of source, type or local file and after flashing. Failures are
        /// logged and leave NewMainVersion null, so the version-based checks are turned off.
        /// </summary>
        private void RefreshVersionInfo()
        {
            Version version = null;
            // No firmware found, or a failure below, suggests no update.
            ShouldUpdateMain = false;

            try
            {
                // determine path to the update firmware
                string fwCacheFolder = FolderLocator.CacheMainZalronixFirmware;
                string fwDefaultFolder = FolderLocator.DefaultMainZalronixFirmware;

                // A local path that is empty gives an empty file name and a null path gives null,
                // and both skip the version parsing, so NewMainVersion becomes null.
                string firmwareFile = SelectedFwSource != FirmwareSource.Local ?
                    Directory.EnumerateFiles(fwCacheFolder, SelectedDev.FwNamePrefix + "*.bin").LastOrDefault() ?? 
                    Directory.EnumerateFiles(fwDefaultFolder, SelectedDev.FwNamePrefix + "*.bin").LastOrDefault() :
                    LocalMainPath;

                // get file name
                string fileName = Path.GetFileName(firmwareFile);

                // verify if local file is a valid firmware or not
                if ((SelectedFwSource == FirmwareSource.Local) && !string.IsNullOrEmpty(fileName))
                {
                    // check if firmware for ZALRONIX
                    if (!fileName.StartsWith(SelectedDev.FwNamePrefix))
                    {
                        // The user is told the reason here because the exception below is caught
                        // within this method and only logged.
                        Messenger.Default.Send(new Utils.Message()
                        {
                            MsgType = Utils.Message.Type.Error,
                            Brief = "Invalid firmware",
                            Detail = "The selected firmware file is not a valid firmware for " + SelectedDev.DevName + @".

Its name must be prefixed with """ + SelectedDev.FwNamePrefix + @""".",
                        });

                        // Clearing the path disables FlashFirmwareCommand for the Local source
                        // until another file is picked.
                        LocalMainPath = "";
                        throw new GenericExc("Invalid firmware");
                    }

                    // check firmware name if it is inside a zip archive
                    if (Path.GetExtension(fileName) == ".zip")
                        using (ZipArchive archive = ZipFile.OpenRead(firmwareFile))
                        {
                            // For an archive, the version is read from the inner entry name,
                            // matching the file UpdateFromFile later extracts.
                            ZipArchiveEntry firmwareEntry = archive.Entries.FirstOrDefault(e => e.Name.StartsWith(SelectedDev.FwNamePrefix));
                            if (firmwareEntry != null)
                                fileName = firmwareEntry.Name;
                            else
                            {
                                Messenger.Default.Send(new Utils.Message()
                                {
                                    MsgType = Utils.Message.Type.Error,
                                    Brief = "Invalid firmware",
                                    Detail = "No valid firmware found for " + SelectedDev.DevName + @" inside the given zip archive.

Name of a valid firmware must be prefixed with """ + SelectedDev.FwNamePrefix + @""".",
                                });

                                LocalMainPath = "";
                                throw new GenericExc("Invalid firmware");
                            }
                        }
                }

                if (!string.IsNullOrEmpty(fileName))
                {
                    // extract firmware version
                    Regex regExp = new Regex(@"\d+(\.\d+)+");
                    version = new Version(regExp.Match(fileName).Value);

                    // automatically check whether device should be updated with the latest firmware
                    ShouldUpdateMain = (SelectedDev.DevState == DevState.LegacyFw) ||
                        ((SelectedDev.FirmwareVer != null) && (version > SelectedDev.FirmwareVer));
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc, "Failed to get version of ZALRONIX firmware");
            }

            // Assigned after the try and catch so NewMainVersion is also updated when parsing
            // failed, which sets it to null.
            NewMainVersion = version;
        }

        /// <summary>
        /// Asks whether to flash the suggested version and, on a yes, starts it through
        /// FlashFirmwareCommand so the same checks and busy guard apply.
        /// </summary>
        private void SuggestUpdate()
        {
            // Legacy firmware gets a message without a current version, because that device's
            // version may not be readable.
            string suggestMsg = (SelectedDev.DevState == DevState.LegacyFw) ?
                string.Format(@"This device is running a legacy firmware.
Do you want to update its firmware to the latest firmware v{0}?", NewMainVersion) :
                string.Format(@"New firmware is available for this device.
Do you want to update Main firmware from v{0} to v{1}?", SelectedDev.FirmwareVer, NewMainVersion);

            // No prompt is shown when the command could not run anyway, for example with no device
            // state or no local path.
            if (FlashFirmwareCommand.CanExecute(null))
            {
                bool confirmed = false;

                Messenger.Default.Send(new Utils.Message()
                {
                    MsgType = Utils.Message.Type.QueryWarning,
                    Brief = "Firmware update",
                    Detail = suggestMsg,
                    QueryOptions = new string[] { "Yes, update the firmware", "No, keep current firmware" },
                    Callback = (Utils.Message.Result result) =>
                    {
                        confirmed = (result == Utils.Message.Result.QueryOption1);
                    }
                });

                // Execute returns at once because the command's action hands UpdateFirmware to a
                // worker task.
                if (confirmed)
                    FlashFirmwareCommand.Execute(null);
            }
        }

        /// <summary>
        /// FirmwareUpdateProgress values 1 to 99 mean an update is running; 0 and 100 both count as
        /// idle.
        /// </summary>
        private bool IsIdle()
        {
            return ((FirmwareUpdateProgress == 0) || (FirmwareUpdateProgress == 100));
        }
    }
}
