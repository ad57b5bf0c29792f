/*
 * Backs the device enumeration page by copying the device manager's list into a bindable
 * collection on the UI dispatcher and keeping it in step through the manager's connect and remove
 * events. Three commands act on that list. The info command posts a message built from one
 * device's properties. The toggle command switches a device between application and bootloader
 * mode on a worker task. The refresh command rebuilds the list and then probes each device's state
 * in the background. Each background task sets the busy value to 0 when it starts and to 100 when
 * it ends, and Stop polls that value so a page change can wait briefly for the work to finish.
 */
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IxleBex
{
    /// <summary>
    /// Page listing connected ZALRONIX devices. WorkingProgress doubles as a busy flag: 0 while a
    /// background task runs and 100 when idle, and every command waits for 100.
    /// </summary>
    class DeviceEnumerationViewModel : GalaSoft.MvvmLight.ViewModelBase, IPageViewModel
    {
        /// <summary>
        /// The view binds to this instance. Outside design mode it is only cleared and refilled in
        /// place and never replaced.
        /// </summary>
        private ObservableCollection<IZalteroDev> _devList = new ObservableCollection<IZalteroDev>();
        private bool _isActive, _isMaximized;
        /// <summary>
        /// Starts at 100 so the commands are usable before any background work has run.
        /// </summary>
        private int _workingProgress = 100;

        public string Name => "Device Enumeration";

        public string Description => "Enumerate all ZALRONIX devices connected to this PC";

        public string Avatar => @"..\Images\DeviceEnumeration\dev_enum.png";

        public bool ValidOnDisconnected => true;
        public bool IsVisible => true;
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
        public bool IsMaximized { get => _isMaximized; set => Set(ref _isMaximized, value); }

        public ObservableCollection<IZalteroDev> DevList
        {
            get => _devList;
            private set => Set(ref _devList, value);
        }

        public int WorkingProgress { get => _workingProgress; set => Set(ref _workingProgress, value); }


        /// <summary>
        /// Each command is created on first get and reused afterwards, so the view always binds the
        /// same instance.
        /// </summary>
        private ICommand _deviceInfoCommand;
        public ICommand DeviceInfoCommand
        {
            get
            {
                if (_deviceInfoCommand == null)
                {
                    // Runs synchronously on the caller's thread and only reads properties of the
                    // device and its commander. An argument that is not a ZalronixDev does
                    // nothing.
                    _deviceInfoCommand = new RelayCommand<IZalteroDev>((ftDev) =>
                    {
                        if (ftDev != null && ftDev is ZalronixDev zalronixDev)
                        {
                            // One bullet line per field, joined by newlines with no trailing
                            // newline. The COM port line shows the port description, not its name.
                            string detail = "● Device name: " + zalronixDev.DevName + "\n"
                                + $"● Hardware version: {zalronixDev.HardwareVer}\n"
                                + $"● Firmware version: {zalronixDev.FirmwareVer}\n"
                                + "● Serial number: " + zalronixDev.DeviceId + "\n"
                                + "● COM port: " + zalronixDev.DataLink.Port.Description + "\n"
                                + $"● Project ID: {zalronixDev.Commander.ServerProjectId}\n"
                                + $"● Variant ID: {zalronixDev.Commander.ServerVariantId}\n"
                                + $"● Device state: {zalronixDev.Commander.ServerState}";

                            // Goes through the MVVM Light default messenger, so any recipient
                            // registered for Utils.Message receives it. If none is registered,
                            // nothing happens.
                            Messenger.Default.Send(new Utils.Message()
                            {
                                MsgType = Utils.Message.Type.Info,
                                Brief = "Device information",
                                Detail = detail
                            });
                        }

                    },
                        delegate (IZalteroDev ftDev)
                        {
                            // Details are offered only for an ZALRONIX device running its application
                            // with no background work in progress.
                            return ftDev != null && ftDev is ZalronixDev
                                && (ftDev as ZalronixDev).DevState == DevState.Application
                                && WorkingProgress == 100;
                        });
                }

                return _deviceInfoCommand;
            }
        }

        private ICommand _enterBootloaderCommand;
        public ICommand ToggleBootloaderCommand
        {
            get
            {
                if (_enterBootloaderCommand == null)
                {
                    _enterBootloaderCommand = new RelayCommand<IZalteroDev>(delegate (IZalteroDev ftDev)
                    {
                        // The work runs on a thread-pool task so the UI stays responsive while the
                        // port is opened, the device is queried and the external utility runs. The
                        // command delegate itself returns at once.
                        Task.Run(async () =>
                        {
                            // The guard enables the command only for a ZalronixDev, so this cast
                            // is expected to succeed.
                            var zalronixDev = ftDev as ZalronixDev;

                            // Set before any port access so the command guards report false while
                            // the switch is in progress.
                            WorkingProgress = 0;

                            zalronixDev.Commander.Open();

                            string error = null;

                            // The state is read fresh with a 2000 ms timeout instead of using the
                            // cached DevState. Any answer other than Application takes the
                            // bootloader-to-application branch.
                            if (zalronixDev.Commander.CheckDeviceState(2000) == DevState.Application)
                            {
                                Logger.Info($"Switching device {zalronixDev.DeviceId} from Application mode to Bootloader mode", true);

                                // Only a result other than Ok counts as failure.
                                if(await zalronixDev.Commander.EnterBootloaderAsync() != CmdResult.Ok)
                                {
                                    error = $"Failed to put the device {zalronixDev.DeviceId} into Bootloader mode";
                                }
                            }
                            else
                            {
                                Logger.Info($"Switching device {zalronixDev.DeviceId} from Bootloader mode to Application mode", true);

                                // Runs the external utility with the port name and -R. Its exit
                                // code alone decides success.
                                using var p = new System.Diagnostics.Process()
                                {
                                    StartInfo = new System.Diagnostics.ProcessStartInfo()
                                    {
                                        FileName = "Resources/fw-bmsp.exe",
                                        Arguments = $"--port={zalronixDev.DataLink.Port.ComPortName} -R",
                                        UseShellExecute = false,
                                        CreateNoWindow = true
                                    }
                                };

                                // Closed before the utility starts because a Windows serial port
                                // can be open by only one handle at a time.
                                zalronixDev.Commander.Close();

                                p.Start();
                                // Blocks this worker thread, with no timeout, until the utility
                                // exits.
                                p.WaitForExit();

                                if (p.ExitCode != 0)
                                {
                                    error = $"Failed to switch the device {zalronixDev.DeviceId} to normal operational mode";
                                }
                                else
                                {
                                    // Reopened once the utility has released the port, so the code
                                    // can wait for the firmware to report Application state.
                                    zalronixDev.Commander.Open();

                                    // Device may take few seconds before entering normal Application mode
                                    if (zalronixDev.Commander.WaitForDeviceState(DevState.Application, 10000) != DevState.Application)
                                    {
                                        error = $"Failed to run the firmware of the device {zalronixDev.DeviceId} in normal operational mode";
                                    }
                                    else
                                    {
                                        // ReadDevInfo sees the port already open and leaves it
                                        // open. It is closed below, together with the other paths.
                                        zalronixDev.ReadDevInfo();   // Get firmware and hardware version
                                    }
                                }
                            }

                            // At most one error is reported: the first failure on the path taken,
                            // since each failure skips the later steps.
                            if (!string.IsNullOrEmpty(error))
                            {
                                Messenger.Default.Send(new Utils.Message()
                                {
                                    MsgType = Utils.Message.Type.Error,
                                    Brief = "Error switching mode",
                                    Detail = error
                                });
                            }

                            // Closed only if still open, because a failed utility run leaves the
                            // commander already closed.
                            if (zalronixDev.Commander.IsOpen)
                            {
                                zalronixDev.Commander.Close();
                            }

                            // Set last so the commands re-enable only after the port has been
                            // released.
                            WorkingProgress = 100;
                        }).ContinueWith(task =>
                        {
                            // A device call or the utility failing is reported, and the port and
                            // the commands are freed as after any other error.
                            var zalronixDev = ftDev as ZalronixDev;
                            // task.Exception is an AggregateException wrapping whatever the body
                            // threw, so InnerException is the actual failure. The null-conditional
                            // operators cover an argument that is not a ZalronixDev.
                            Logger.Error(task.Exception.InnerException, $"Failed to switch the mode of the device {zalronixDev?.DeviceId}", true);
                            Messenger.Default.Send(new Utils.Message()
                            {
                                MsgType = Utils.Message.Type.Error,
                                Brief = "Error switching mode",
                                Detail = task.Exception.InnerException.Message
                            });
                            zalronixDev?.Commander.Close();
                            // The exception may have skipped the reset at the end of the body, so
                            // the busy value is restored here.
                            WorkingProgress = 100;
                        }, TaskContinuationOptions.OnlyOnFaulted);

                    },
                    delegate (IZalteroDev ftDev)
                    {
                        // Unlike the info command, a device in Bootloader state also qualifies,
                        // because the toggle handles both directions. Unknown and LegacyFw states
                        // keep the command disabled.
                        return ftDev != null && ftDev is ZalronixDev
                            && WorkingProgress == 100
                            && ((ftDev as ZalronixDev).DevState == DevState.Application
                            || (ftDev as ZalronixDev).DevState == DevState.Bootloader);
                    });
                }

                return _enterBootloaderCommand;
            }
        }

        private ICommand _refreshCommand;
        public ICommand RefreshCommand
        {
            get
            {
                if (_refreshCommand == null)
                {
                    _refreshCommand = new RelayCommand(delegate ()
                    {
                        // Invoke blocks until the list is rebuilt on the UI thread, where WPF
                        // requires a bound ObservableCollection to be changed. This also ensures
                        // the probe below sees the new contents.
                        DispatcherHelper.UIDispatcher.Invoke(delegate ()
                        {
                            DevList.Clear();

                            ZalronixDevMngr.Instance.DevList.ForEach(delegate (ZalronixDev dev)
                            {
                                DevList.Add(dev);
                            }
                            );
                        });

                        // Started only after the rebuild and not awaited, so the command returns
                        // while the probe runs.
                        Task.Run(delegate ()
                        {
                            WorkingProgress = 0;

                            // Copied to a list on the UI thread, where the list changes, before the
                            // slow checks. The returned state is not kept here, and each port is
                            // opened only for the check.
                            DispatcherHelper.UIDispatcher.Invoke(() => DevList.Where(dev => dev is ZalronixDev).Cast<ZalronixDev>().ToList()).ForEach(delegate (ZalronixDev zalronixDev)
                            {
                                zalronixDev.Commander.Open();
                                // Each device gets a 3000 ms timeout and devices are probed one
                                // after another, so with three unresponsive devices the probe can
                                // take about 9 seconds.
                                zalronixDev.Commander.CheckDeviceState(3000);
                                zalronixDev.Commander.Close();
                            });

                            WorkingProgress = 100;
                        });
                    },
                    delegate ()
                    {
                        // This guard takes no argument, and it stays disabled on an empty list
                        // even when the page is idle.
                        return DevList.Count > 0 && WorkingProgress == 100;
                    });
                }

                return _refreshCommand;
            }
        }

        public DeviceEnumerationViewModel()
        {
            // Design-mode sample so the designer shows one entry, built from in-memory serial port
            // info.
            if (IsInDesignMode)
            {
                DevList = new ObservableCollection<IZalteroDev>
                {
                    new ZalronixDev(new SerialPortInfo() { ComPortName = "COM5", Description = "USB Serial Port", DeviceId = "ZALRONIX5C0710A" })
                };
            }

            // No handler is removed anywhere in this class, so the list keeps following the
            // manager even while the page is not shown.
            ZalronixDevMngr.Instance.EventDevConnected += new ZalronixDevMngr.EventDevConnectedHandler(delegate (List<ZalronixDev> addedDevList)
            {
                // The collection is bound to the view, so additions are made on the UI dispatcher
                // and the caller blocks until they finish.
                DispatcherHelper.UIDispatcher.Invoke(delegate ()
                {
                    addedDevList.ForEach(delegate (ZalronixDev dev)
                    {
                        DevList.Add(dev);
                    }
                    );
                });
            });

            ZalronixDevMngr.Instance.EventDevRemoved += new ZalronixDevMngr.EventDevRemovedHandler(delegate (List<ZalronixDev> removedDevList)
            {
                DispatcherHelper.UIDispatcher.Invoke(delegate ()
                {
                    removedDevList.ForEach(delegate (ZalronixDev dev)
                    {
                        // Remove returns false and changes nothing for a device that is not in the
                        // list.
                        DevList.Remove(dev);
                    }
                    );
                });
            });
        }

        /// <summary>
        /// The device argument is not used. The page always shows every device the manager holds.
        /// </summary>
        public void Start(IZalteroDev device)
        {
            Logger.Debug($"Start {Name} screen", true);

            DispatcherHelper.UIDispatcher.Invoke(delegate ()
            {
                // Cleared first so entries already added by the connect event are not duplicated
                // when Start runs again.
                DevList.Clear();

                ZalronixDevMngr.Instance.DevList.ForEach(delegate (ZalronixDev dev)
                {
                    DevList.Add(dev);
                }
                );
            });
        }

        public void Stop()
        {
            Logger.Debug($"Stop {Name} screen", true);

            // Checks before each 200 ms sleep, so an idle page returns at once. Otherwise it
            // sleeps at most 10 times, about 2 seconds, and then returns even if the background
            // task is still running.
            for (int i = 0; WorkingProgress != 100 && i < 2000; i += 200)
            {
                System.Threading.Thread.Sleep(200);
            }
        }
    }
}
