/*
 * Represents one device reached through a serial port and keeps its identity, state and versions
 * in bindable properties. The constructor builds a data link and a command client on the port and
 * subscribes to the client's state and reset events, which update DevState, clear notices and
 * reset IsDirty. ReadDevInfo queries the running firmware and, when it recognises the project and
 * variant, sets both device types. IdentifyDev reads the chip ID through the external utility and
 * sets both types from it. Setting CompatibleDevType recomputes FwNamePrefix. EnterBootloader and
 * ExitBootloader switch modes and throw GenericExc on failure.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace IxleBex
{
    /// <summary>
    /// View model for one ZALRONIX device on a serial port. DevType is the model actually detected,
    /// while CompatibleDevType picks the firmware name prefix, and the firmware version is shown
    /// only while the two agree.
    /// </summary>
    class ZalronixDev : GalaSoft.MvvmLight.ViewModelBase, IZalteroDev, INotifyPropertyChanged
    {
        /// <summary>
        /// Both types start as Unknown and therefore agree, so FirmwareVer stays visible until one
        /// of them changes without the other.
        /// </summary>
        private ZalronixDevType _devType = ZalronixDevType.Unknown;
        private ZalronixDevType _compatibleDevType = ZalronixDevType.Unknown;
        private string _deviceId = null;
        private bool _isDirty = false;
        private DevState _devState = DevState.Unknown;
        private Version _firmwareVer = null, _hardwareVer = null;
        private ControllerId _ctrlId;
        private bool _fwFirmwareUpdating = false;

        public string DevName
        {
            get
            {
                // Returns the Description of the current enum value's first custom attribute, or
                // the value's name when that field has no attributes.
                var fi= DevType.GetType().GetField(DevType.ToString());
                var attributes = fi.GetCustomAttributes(false);

                if (attributes.Length == 0)
                {
                    return DevType.ToString();
                }

                return (attributes[0] as System.ComponentModel.DescriptionAttribute).Description;
            }
         }

        /// <summary>
        /// Get unique device ID (same as serial number)
        /// </summary>
        public string DeviceId
        {
            get => _deviceId;
            set => Set(ref _deviceId, value);
        }

        /// <summary>
        /// Pack URI into the application's resources. Both v2 revisions share one image, and any
        /// other type, Unknown included, gets the generic image.
        /// </summary>
        public string Avatar
            => "pack://application:,,,/ZALRONIX Device Manager;component/Images/MainWindowView/" +
                (DevType == ZalronixDevType.ZALRONIX500v2CAN_R1 ? "ZALRONIX500v2CAN.png" :
                DevType == ZalronixDevType.ZALRONIX500v2CAN_R2 ? "ZALRONIX500v2CAN.png" :
                DevType == ZalronixDevType.ZALRONIX500v3CAN ? "ZALRONIX500v3CAN.png" :
                "generic_device.png");

        public bool IsVisible
        {
            get
            {
                return true;
            }
        }

        public bool IsDirty { get => _isDirty; set => Set(ref _isDirty, value); }

        /// <summary>
        /// Not set through Set, so bindings are not notified when it changes.
        /// </summary>
        public bool IsFirstCheckDone { get; set; }

        public List<Notice> NoticeList { get; set; }

        /// <summary>
        /// Same attribute lookup as DevName, applied to CompatibleDevType.
        /// </summary>
        public string CompatibleDevName
        {
            get
            {
                var fi = CompatibleDevType.GetType().GetField(CompatibleDevType.ToString());
                var attributes = fi.GetCustomAttributes(false);

                if (attributes.Length == 0)
                {
                    return CompatibleDevType.ToString();
                }

                return (attributes[0] as System.ComponentModel.DescriptionAttribute).Description;
            }
        }

        public ZalronixDevType DevType
        {
            get => _devType;
            set
            {
                // Avatar, DevName and FirmwareVer are computed from DevType, so their
                // notifications are raised by hand after the field is set.
                Set(ref _devType, value);
                RaisePropertyChanged("Avatar");
                RaisePropertyChanged("DevName");
                RaisePropertyChanged("FirmwareVer");
            }
        }

        public ZalronixDevType CompatibleDevType
        {
            get => _compatibleDevType;
            set
            {
                Set(ref _compatibleDevType, value);
                // FwNamePrefix is recomputed before notifying, and FirmwareVer is raised again
                // because whether it shows depends on both types agreeing.
                UpdateDevInfo();
                RaisePropertyChanged("FirmwareVer");
            }
        }

        public string FwNamePrefix { get; private set; }

        public DevState DevState
        {
            get => _devState;
            set => Set(ref _devState, value);
        }

        public Version FirmwareVer
        {
            // Returns null while the detected and compatible types differ, for example DevType R2
            // with CompatibleDevType R1. The stored value is kept and reappears once the two
            // match.
            get => DevType != CompatibleDevType ? null : _firmwareVer;
            set => Set(ref _firmwareVer, value);
        }

        public Version HardwareVer { get => _hardwareVer; set => Set(ref _hardwareVer, value); }
        public ControllerId CtrlId { get => _ctrlId; set => Set(ref _ctrlId, value); }
        public bool FirmwareUpdating { get => _fwFirmwareUpdating; set => Set(ref _fwFirmwareUpdating, value); }
        public CmdDataLink DataLink { get; private set; }
        public CmdClient Commander { get; private set; }

        public ZalronixDev(SerialPortInfo serialPort)
        {
            DeviceId = serialPort.DeviceId;

            DataLink = new CmdDataLink(serialPort);

            Commander = new CmdClient(DataLink);

            // Every state change the client reports first clears all notices through the locator's
            // notice view model, then updates DevState.
            Commander.EventDevStateChanged += new CmdClient.EventDevStateChangedHandler(delegate (DevState devState)
            {
                ViewModelLocator.Instance.NoticeVm.ClearAllNotices();
                DevState = devState;
            });

            // The start of a device reset clears the dirty flag.
            Commander.EventDevResetStart += new CmdClient.EventDevResetStartHandler(delegate ()
            {
                IsDirty = false;
            });
        }

        private void UpdateDevInfo()
        {
            // Each known type maps to its own prefix and Unknown maps to a placeholder. Any other
            // value leaves FwNamePrefix unchanged, which is null initially.
            switch (CompatibleDevType)
            {
                case ZalronixDevType.ZALRONIX500v2CAN_R1:
                    FwNamePrefix = "ZALRONIX500v2CAN_r1";
                    break;

                case ZalronixDevType.ZALRONIX500v2CAN_R2:
                    FwNamePrefix = "ZALRONIX500v2CAN_r2";
                    break;

                case ZalronixDevType.ZALRONIX500v3CAN:
                    FwNamePrefix = "ZALRONIX500v3CAN";
                    break;

                case ZalronixDevType.Unknown:
                    FwNamePrefix = "undetermined";
                    break;
            }
        }

        /// <summary>
        /// Get hardware and firmware version
        /// </summary>
        /// <returns></returns>
        public bool ReadDevInfo()
        {
            bool retVal = true;
            ZalronixDevType devType = ZalronixDevType.Unknown;
            // Remembers whether the caller had the port open so it can be left in the same state
            // on return.
            bool isOpen = Commander.IsOpen;

            Commander.Open();

            // DevState receives the probe result (3000 ms timeout) before the comparison, so it is
            // updated on every path.
            if ((DevState = Commander.CheckDeviceState(3000)) == DevState.Application)
            {
                FirmwareVer = Commander.ServerAppRev;
                HardwareVer = Commander.ServerHwRev;
                CtrlId = Commander.ServerControllerId;

                // Only project ZALRONIX500 with one of three variant IDs maps to a type. Any other
                // combination leaves devType Unknown, and then both type properties stay
                // unchanged.
                if (Commander.ServerProjectId == (int)DevProjectId.ZALRONIX500)
                {
                    if (Commander.ServerVariantId == (int)ZALRONIX500VariantId.ZALRONIX500v2CAN_E16)
                    {
                        devType = ZalronixDevType.ZALRONIX500v2CAN_R1;
                    }
                    else if (Commander.ServerVariantId == (int)ZALRONIX500VariantId.ZALRONIX500v2CAN_E18)
                    {
                        devType = ZalronixDevType.ZALRONIX500v2CAN_R2;
                    }
                    else if (Commander.ServerVariantId == (int)ZALRONIX500VariantId.ZALRONIX500v3CAN)
                    {
                        devType = ZalronixDevType.ZALRONIX500v3CAN;
                    }
                }
            }
            else if (DevState != DevState.Bootloader && DevState != DevState.LegacyFw)
            {
                // Bootloader and LegacyFw count as a successful read even without versions. Only
                // other states return false.
                Logger.Warn($"Failed to communicate with ZALRONIX device at COM port {DataLink.Port.ComPortName}", true);
                retVal = false;
            }

            // Both types are set together so they agree and FirmwareVer becomes visible.
            if (devType != ZalronixDevType.Unknown)
            {
                DevType = devType;
                CompatibleDevType = devType;
            }

            if (!isOpen)
            {
                Commander.Close();
            }

            return retVal;
        }

        public void EnterBootloader()
        {
            // The branch is chosen from the cached DevState, not from a fresh probe. In any state
            // other than Application or LegacyFw the method does nothing.
            if (DevState == DevState.Application)
            {
                // Waits synchronously on the async call through Result, so an exception from it
                // surfaces as an AggregateException.
                if (Commander.EnterBootloaderAsync().Result != CmdResult.Ok)
                {
                    throw new GenericExc($"Failed to switch the ZALRONIX device {DeviceId} into Bootloader mode");
                }
            }
            else if (DevState == DevState.LegacyFw)
            {
                // Pauses the commander and waits 500 ms before raw bytes are exchanged on the same
                // link.
                Commander.Pause();
                System.Threading.Thread.Sleep(500);

                var rawCmd = new byte[] { 0xAA, 0xC8, 0xFF, 0x07, 0xFE, 0xDC, 0xDC, 0xBA, 0xBA, 0x00, 0x00, 0x00, 0x55,
                    0xAA, 0xC8, 0xFF, 0xFF, 0xFE, 0xDC, 0xDC, 0xBA, 0xBA, 0x00, 0x00, 0x00, 0x55 };

                bool successive = false;

                // Let's make a few attempts in case the first one fails
                for (int i = 0; i < 8 && !successive; i++)
                {
                    // Up to 8 attempts, each followed by a 50 ms pause.
                    var rawData = DataLink.ExchangeRawData(rawCmd, 400, 9600);

                    if (rawData != null && rawData.Length >= 13)    // Response consists of at least 13 bytes
                    {
                        // Scans every offset that still leaves 13 bytes for a reply starting with
                        // the same three bytes as the command. For example, a 20-byte reply checks
                        // offsets 0 to 7.
                        for (int j = 0; j <= rawData.Length - 13; j++)
                        {
                            if (rawData.Skip(j).Take(3).SequenceEqual(new byte[] { 0xAA, 0xC8, 0xFF }))
                            {
                                successive = true;
                                break;
                            }
                        }
                    }

                    // The pause also follows the successful attempt, because the loop condition is
                    // checked only afterwards.
                    System.Threading.Thread.Sleep(50);
                }

                if (!successive)
                {
                    // The commander is resumed only before this throw. On success it stays paused,
                    // and IdentifyDev resumes it at its end.
                    Commander.Resume(false);
                    throw new GenericExc($"Failed to switch the ZALRONIX device {DeviceId} into Bootloader mode");
                }
            }
            // Else: ZALRONIX device is already in Bootloader mode
        }

        public void ExitBootloader()
        {
            // Only the utility's exit code decides success. The commander is neither opened nor
            // closed here.
            using var p = new Process()
            {
                StartInfo = new ProcessStartInfo()
                {
                    FileName = "Resources/fw-bmsp.exe",
                    Arguments = $"--port={DataLink.Port.ComPortName} -R",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                }
            };

            p.Start();
            p.WaitForExit();

            if (p.ExitCode != 0)
            {
                throw new GenericExc("Failed to exit Bootloader mode and start the firmware");
            }
        }

        public void IdentifyDev()
        {
            // Any state other than Bootloader first goes through EnterBootloader, which throws on
            // a failed switch and returns without change when the state is Unknown.
            if(DevState != DevState.Bootloader)
            {
                EnterBootloader();
            }

            bool isOpen = Commander.IsOpen;

            // Closed so the utility can open the serial port itself.
            Commander.Close();

            uint chipId = 0;

            using var p = new Process();
            p.StartInfo.FileName = "Resources/fw-bmsp.exe";

            // DevState is read again here. If it does not report Bootloader, -R is passed as well.
            if (DevState == DevState.Bootloader)
            {
                p.StartInfo.Arguments = $"--port={DataLink.Port.ComPortName} -i"; // ChipID in Bootloader mode should be ok even if a prevous STM32 reprogramming failed
            }
            else
            {
                p.StartInfo.Arguments = $"--port={DataLink.Port.ComPortName} -i -R";
            }

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = true;
            // Each output line containing Chip ID is parsed as hexadecimal: the text after the
            // last colon, trimmed, with 0x removed. A failed parse sets chipId to 0.
            p.OutputDataReceived += new DataReceivedEventHandler(
                (_, e) =>
                {
                    if (!string.IsNullOrWhiteSpace(e.Data) && e.Data.Contains("Chip ID")) // "Chip ID: 0x000410a"
                    {
                        uint.TryParse(e.Data.Substring(e.Data.LastIndexOf(':') + 1).Trim().Replace("0x", ""), System.Globalization.NumberStyles.HexNumber,
                            CultureInfo.InvariantCulture, out chipId);
                    }
                });

            p.Start();
            p.BeginOutputReadLine();
            // The parameterless WaitForExit also waits until redirected output has been read to
            // the end, so chipId is final afterwards.
            p.WaitForExit();

            // A nonzero exit code leaves both type properties unchanged.
            if (p.ExitCode != 0)
            {
                // The port and the commander are given back as on success.
                if (isOpen) Commander.Open();
                Commander.Resume(false);
                throw new GenericExc($"Unable to read chip ID");
            }
            else
            {
                // Only the low byte of the chip ID selects the type, so a parsed value of 0x1234
                // compares as 0x34. If no chip value matches, the project and variant IDs decide,
                // using the same mapping as ReadDevInfo.
                var id = chipId & 0xFF;

                if(id == 0x0C)   // R1
                {
                    DevType = ZalronixDevType.ZALRONIX500v2CAN_R1;
                }
                else if(id == 0x0A)  // R2
                {
                    DevType = ZalronixDevType.ZALRONIX500v2CAN_R2;
                }
                else if(id == 0x05) // v3
                {
                    DevType = ZalronixDevType.ZALRONIX500v3CAN;
                }
                else if(Commander.ServerProjectId == (int)DevProjectId.ZALRONIX500)
                {
                    if(Commander.ServerVariantId == (int)ZALRONIX500VariantId.ZALRONIX500v2CAN_E16)  // R1
                    {
                        DevType = ZalronixDevType.ZALRONIX500v2CAN_R1;
                    }
                    else if(Commander.ServerVariantId == (int)ZALRONIX500VariantId.ZALRONIX500v2CAN_E18) // R2
                    {
                        DevType = ZalronixDevType.ZALRONIX500v2CAN_R2;
                    }
                    else if(Commander.ServerVariantId == (int)ZALRONIX500VariantId.ZALRONIX500v3CAN) // v3
                    {
                        DevType = ZalronixDevType.ZALRONIX500v3CAN;
                    }
                    else
                    {
                        // Unlike ReadDevInfo, an unmatched variant here resets DevType to Unknown.
                        DevType = ZalronixDevType.Unknown;
                    }
                }
                else
                {
                    DevType = ZalronixDevType.Unknown;
                }

                // CompatibleDevType follows DevType here, so the firmware version shows again and
                // the prefix matches the detected chip.
                CompatibleDevType = DevType;
            }

            if (isOpen)
            {
                Commander.Open();   // Re-open communication port if it was already open
            }

            // Reached on every path that does not throw, and resumes a commander paused by
            // EnterBootloader's LegacyFw path.
            Commander.Resume(false);
        }
    }
}
