/*
 * Keeps a command link to a serial device alive and exposes the device's request commands. The
 * constructor starts CmdClientTask paused, and Open opens the data link and transport and then
 * lets it run. While disconnected, the task posts scan messages and probes for bootloader or
 * legacy replies. The device counts as alive only when KeepConnectionAlive runs after a valid
 * response or an incoming notification; the task then reads device info and raises
 * EventConnectionFound. While connected, it posts a scan every 250 ms and drops the link after
 * 2000 ms without traffic. The public APIs frame requests as [command, status, data…] through
 * SendRequest and parse the reply's data field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;



namespace IxleBex
{
    /// <summary>
    /// Commander client class
    /// </summary>
    internal class CmdClient : ObservableObject, IDisposable
    {
        #region Custom events

        // "This device connected" event handling
        public delegate void EventConnectionFoundHandler();
        public event EventConnectionFoundHandler EventConnectionFound;
        private void OnConnectionFound()
        {
            // Called from the background loop once the device has answered and GetServerInfo has
            // run, so handlers run on that task's thread.
            EventConnectionFound?.Invoke();
        }

        // "This device disconnected" event handling
        public delegate void EventConnectionLostHandler();
        public event EventConnectionLostHandler EventConnectionLost;
        private void OnConnectionLost()
        {
            // Raised by the background loop when the idle timeout or a reconnect request drops the
            // link, and by Close when a connection was up.
            EventConnectionLost?.Invoke();
        }

        // "Device state changed" event handling
        public delegate void EventDevStateChangedHandler(DevState newState);
        public event EventDevStateChangedHandler EventDevStateChanged;
        private void OnDevStateChanged(DevState newState)
        {
            // Raised only from the ServerState setter, and only when the value actually changed.
            EventDevStateChanged?.Invoke(newState);
        }

        // "Device is about to restart" event handling
        public delegate void EventDevResetStartHandler();
        public event EventDevResetStartHandler EventDevResetStart;
        private void OnDevResetStart()
        {
            // Raised by both async restart methods after the request succeeds and 200 ms have
            // passed, just before the state is forced to Restarting.
            EventDevResetStart?.Invoke();
        }

        // "Device restarted" event handling
        public delegate void EventDevResetDoneHandler();
        public event EventDevResetDoneHandler EventDevResetDone;
        private void OnDevResetDone()
        {
            // Raised at the end of both async restart methods whatever state the wait ended in, so
            // each EventDevResetStart is followed by one EventDevResetDone.
            EventDevResetDone?.Invoke();
        }

        // "Connection progress" event handling
        public delegate void EventConnectionProgressHandler(string description);
        public event EventConnectionProgressHandler EventConnectionProgress;
        private void OnConnectionProgress(string description)
        {
            // Raised on every pass of the search loop, about every 100 ms while no device is
            // alive, with the port name from the data link.
            EventConnectionProgress?.Invoke(description);
        }

        #endregion

        #region Private fields

        // Communication data link object
        private readonly CmdDataLink _uartDataLink;

        // Commander transport service
        private readonly CmdTransport _cmdTransport;

        // Terminate procedure initiated
        private bool _terminated = true;

        // Command client task paused
        private bool _paused;

        // Command connection timeout in ms
        private const int _connTimeout = 2000;

        // Command connection aliveness polling cycle in ms
        private const int _connAlivenessCycle = 250;

        // Stopwatch object for timing idle period
        private readonly Stopwatch _idleStopWatch = new Stopwatch();

        // Stopwatch object for timing connection aliveness cycle time
        private readonly Stopwatch _connAlivenessStopWatch = new Stopwatch();

        // Reconnection requested
        private bool _reconnectRequested;

        // Device server connected?
        private bool _isDevAlive;

        // Server has notified its state
        private readonly EventWaitHandle _stateDeterminedSignal = new EventWaitHandle(false, EventResetMode.AutoReset);

        // Working state of the device server
        private DevState _devState = DevState.Unknown;

        // Default timeout on executing command in ms
        private const int _defaultTimeout = 750;

        // Object for synchronizing communication toggle attempts
        private readonly object _toggleObj = new object();

        #endregion

        #region Public properties

        /// <summary>
        /// Exposes the same link the transport was built on, so raw exchanges made through it share
        /// the port with command traffic.
        /// </summary>
        public CmdDataLink DataLink => _uartDataLink;

        // Device connected and responding?
        public bool DevConnected { get; private set; }

        // Command client side service initialized successfully
        public bool IsOpen { get; private set; }

        // Working state of the device server
        public DevState ServerState
        {
            get => _devState;
            // ObservableObject.Set assigns the value and raises PropertyChanged only when the
            // value differs, and it returns whether it did.
            private set
            {
                if (Set(ref _devState, value))
                {
                    OnDevStateChanged(_devState);
                }
                // The signal is set on every assignment, even when the value is unchanged, so
                // CheckDeviceState wakes on any state report and not only on a change. The handle
                // is AutoReset, so each Set releases one waiter.
                _stateDeterminedSignal.Set();
            }
        }

        // Server application revision
        public Version ServerAppRev { get; private set; }

        // Server hardware revision
        public Version ServerHwRev { get; private set; }

        // Controller specific state
        public ControllerId ServerControllerId { get; private set; }

        // Device project ID
        public int ServerProjectId { get; private set; } = -1;

        // Device variant ID
        public int ServerVariantId { get; private set; } = -1;

        #endregion Public properties

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="uartDataLink">Communication data link object</param>
        public CmdClient(CmdDataLink uartDataLink)
        {
            // Save communication data link object
            _uartDataLink = uartDataLink;

            // Create Commander transport service
            _cmdTransport = new CmdTransport(_uartDataLink);

            // Register server notification processing handler
            _cmdTransport.EventNotificationReceived -= NotificationReceivedHandler;
            // Removing the handler before adding it keeps exactly one subscription on this
            // transport.
            _cmdTransport.EventNotificationReceived += NotificationReceivedHandler;

            // Command client task is up and running
            _terminated = false;

            // Keep the client task paused until the service is opened
            _paused = true;

            // Start task for checking connection and sending aliveness periodically
            Task.Run(CmdClientTask);
        }

        /// <summary>
        /// Initialize Commander client service
        /// </summary>
        public void Open()
        {
            // Check if the current process is running in Design mode
            if (ViewModelBase.IsInDesignModeStatic) return;

            // Serialize command client open/close commands
            lock (_toggleObj)
            {
                // If it is not open yet...
                if (!IsOpen)
                {
                    // Set the flag
                    IsOpen = true;

                    // Device is not connected yet
                    DevConnected = false;

                    // Open UART in non-busy mode and let it runs for a while
                    _uartDataLink.Open();

                    // Initialize Commander transport layer
                    _cmdTransport.Open();

                    // Start idle time measurement
                    _idleStopWatch.Restart();

                    // Start connection aliveness timer
                    _connAlivenessStopWatch.Restart();

                    // Let the client task resume
                    _paused = false;
                }
            } // lock
        }

        /// <summary>
        /// Discover the working state of a device server
        /// </summary>
        /// <param name="timeout">Request server discovery within this timeout in ms</param>
        /// <returns>Working state of the device server; <see cref="DevState.Unknown"/> if the query was not successful</returns>
        public DevState CheckDeviceState(int timeout)
        {
            // Reset event wait handle
            _stateDeterminedSignal.Reset();

            // Wait for event wait handle or timeout
            _stateDeterminedSignal.WaitOne(timeout);

            // Return exchange operation status
            return ServerState;
        }

        /// <summary>
        /// Wait for a specific device state to occur
        /// </summary>
        /// <param name="expectedState">Waiting for this device state</param>
        /// <param name="timeout">Wait for this time in ms</param>
        /// <returns>The current state obainted from device server</returns>
        public DevState WaitForDeviceState(DevState expectedState, int timeout)
        {
            // Polls every 50 ms rather than waiting on _stateDeterminedSignal, so it does not
            // compete with CheckDeviceState for the auto-reset signal. With timeout 300 and a
            // state that never matches, the loop runs about seven times and returns the last state
            // seen.
            Stopwatch waitStopwatch = new Stopwatch();
            waitStopwatch.Start();

            // The comparison uses <=, so a timeout of 0 still checks the state once before
            // returning.
            while (waitStopwatch.ElapsedMilliseconds <= timeout && ServerState != expectedState)
            {
                Thread.Sleep(50);
            }

            waitStopwatch.Stop();
            return ServerState;
        }

        /// <summary>
        /// Deinitialize Commander client service
        /// </summary>
        public void Close()
        {
            // Serialize command client open/close commands
            lock (_toggleObj)
            {
                // The shared lock keeps Open and Close from interleaving. Close leaves the
                // background task alive but paused, so a later Open can resume it without starting
                // a new task. The steps run even when IsOpen is already false.
                Logger.Debug("Closing Commander client"); //$debug

                // Pause the client task
                _paused = true;

                // Lost device connection
                _isDevAlive = false;
                // Raising the event only when DevConnected was true stops subscribers from seeing
                // a second lost notification for a link the loop has already dropped.
                if (DevConnected)
                {
                    DevConnected = false;
                    OnConnectionLost();
                }

                // Deinitialize Commander transporting layer deferring its blocked thread
                _cmdTransport.Close();

                // Close UART
                _uartDataLink.Close();

                // Client close sequence completed
                IsOpen = false;
            } // lock
        }

        /// <summary>
        /// Pause Commander client operation occasionally
        /// </summary>
        public void Pause()
        {
            // Only the flag changes. The link stays open, and the loop notices on its next pass,
            // including inside the search loop, whose condition also checks _paused. While paused,
            // SendRequest does not log receive timeouts.
            Logger.Debug("Pause Commander client"); //$debug

            // Pause the client task
            _paused = true;
        }

        /// <summary>
        /// Resume Commander client operation occasionally
        /// </summary>
        /// <param name="refreshNeeded">Set <c>true</c> to re-obtain server information after cilent resumed</param>
        public void Resume(bool refreshNeeded)
        {
            // The stopwatches keep running during a pause, so without these restarts the connected
            // branch would see more than 2000 ms idle and drop the link on its first pass after
            // resuming.
            Logger.Debug("Resume Command client"); //$debug

            // Reset connection timers
            _idleStopWatch.Restart();
            // GetServerInfo runs before _paused is cleared. SendRequest refuses it while
            // _isDevAlive is false, so a refresh requested after a lost connection returns without
            // sending anything.
            _connAlivenessStopWatch.Restart();

            // Renew server information
            if (refreshNeeded) GetServerInfo();

            // Resume client task
            _paused = false;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        public void Dispose()
        {
            // Signal the client service to terminate
            _terminated = true;

            // Dereference all event listeners
            EventConnectionFound = null;
            // Setting _terminated first makes the loop exit after its current sleep. Close then
            // pauses it and shuts down the transport and link. Only these three events have their
            // handlers dropped here.
            EventConnectionLost = null;
            EventConnectionProgress = null;

            // Close transport layer
            Close();
        }

        /// <summary>
        /// Ask device client service to reconnect to the device server
        /// <remarks>This funtion works only if the device server is still alive</remarks>
        /// </summary>
        public void Reconnect()
        {
            // The flag is acted on only in the connected branch, where it forces a disconnect and
            // a fresh search on the next pass. If the device is already disconnected, the flag is
            // simply cleared once the device is found again.
            _reconnectRequested = true;
        }

        /// <summary>
        /// Task from where the pinging is sent and server aliveness is checked regularly
        /// </summary>
        private void CmdClientTask()
        {
            // Service not terminated?
            while (!_terminated)
            {
                // Go idle if not running
                if (_paused)
                {
                    // While paused, the loop only sleeps in 100 ms steps. It never closes the link
                    // itself.
                    Thread.Sleep(100);
                    continue;
                }

                // Device is not connected and OK to re-establish?
                if (!DevConnected)
                {
                    // Run searching engine until device server found
                    while (!_isDevAlive && !_terminated && !_paused)
                    {
                        // Notify the connection progress
                        OnConnectionProgress("Reconnecting to device at " + _uartDataLink.Port.ComPortName + "...");

                        // Ping the server
                        SendPost(Command.ScanPost, null);

                        // Prepone checking for aliveness
                        if (_connAlivenessStopWatch.ElapsedMilliseconds >= _connTimeout / 2)
                        {
                            // Reset connection aliveness stopwatch
                            _connAlivenessStopWatch.Restart();

                            //  Try to detect bootloader's identification string
                            byte[] response = DataLink.ExchangeRawData(Encoding.UTF8.GetBytes("#N#V#"), 100, 115200);
                            // The probe string is sent at 115200 baud with a 100 ms wait. Any
                            // match of the version pattern anywhere in the decoded reply counts as
                            // a bootloader.
                            Regex pattern = new Regex(@"v\d+\.\d+"); // Expected behavior: returns "v1.02"
                            // Finding a bootloader sets ServerState but not _isDevAlive, so the
                            // search loop keeps running and keeps probing. Restarting the idle
                            // stopwatch keeps the state from falling back to Unknown.
                            if (response != null && pattern.IsMatch(Encoding.UTF8.GetString(response)))
                            {
                                // Indicate device server found
                                ServerState = DevState.Bootloader;

                                // Reset idle time measurement
                                _idleStopWatch.Restart();
                            }
                            else
                            {
                                // Try to detect old firmware with F1 and S1 packets
                                byte[] pingMessage = new byte[]
                                { 0xAA, 0xC8, 0xFF, 0x07, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xC8, 0xFF, 0x07, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xC8, 0xFF, 0x07, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xC8, 0xFF, 0x07, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xE8, 0xFF, 0xFF, 0xFF, 0x1F, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xE8, 0xFF, 0xFF, 0xFF, 0x1F, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xE8, 0xFF, 0xFF, 0xFF, 0x1F, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55,
                                  0xAA, 0xE8, 0xFF, 0xFF, 0xFF, 0x1F, 0xAB, 0xCD, 0xEF, 0x00, 0x00, 0x00, 0x00, 0x00, 0x55 };

                                // The legacy probe is sent at 9600 baud and waits 400 ms. It runs
                                // only when the bootloader probe got no matching reply on this
                                // same pass.
                                response = DataLink.ExchangeRawData(pingMessage, 400, 9600);
                                // Fewer than 15 bytes cannot hold a full frame window, so such
                                // replies are ignored. The window loop below relies on the same
                                // 15-byte minimum to read up to offset 6 safely.
                                if (response != null && response.Length >= 15)
                                {
                                    byte[] msgHeaderRequestF1 = { 0xAA, 0xC8, 0xFF, 0x07 };
                                    byte[] msgHeaderRequestS1 = { 0xAA, 0xE8, 0xFF, 0xFF, 0xFF, 0x1F };

                                    // Every start position that leaves at least 15 bytes is
                                    // tested. For a 20-byte reply, i runs from 0 to 5. The loop
                                    // does not stop at the first match, so a later matching frame
                                    // overwrites the variant taken from an earlier one.
                                    for (int i = 0; i <= response.Length - 15; i += 1)
                                    {
                                        var r = response.Skip(i);
                                        bool bMatchHeaderF1 = r.Take(msgHeaderRequestF1.Length).SequenceEqual(msgHeaderRequestF1);
                                        bool bMatchHeaderS1 = r.Take(msgHeaderRequestS1.Length).SequenceEqual(msgHeaderRequestS1);
                                        // A frame matches if either header starts at offset i. The
                                        // byte right after the header holds the code: offset 4 for
                                        // the 4-byte F1 header and offset 6 for the 6-byte S1
                                        // header.
                                        if (bMatchHeaderF1 | bMatchHeaderS1)
                                        {
                                            // Reset idle time measurement
                                            _idleStopWatch.Restart();

                                            // Device server found
                                            byte projectIDCode = r.ElementAt(bMatchHeaderF1 ? 4 : 6);
                                            // Only the four listed codes map to a variant; any
                                            // other code leaves ServerVariantId at -1. The project
                                            // ID is set whatever the code was.
                                            ServerVariantId = projectIDCode switch
                                            {
                                                0xCE => (int)ZALRONIX500VariantId.ZALRONIX500v2CAN_E16,
                                                0xDD => (int)ZALRONIX500VariantId.ZALRONIX500v3CAN,
                                                0xDE => (int)ZALRONIX500VariantId.ZALRONIX500v3CAN,
                                                0xCD => (int)ZALRONIX500VariantId.ZALRONIX500v2CAN_E18,
                                                _ => -1
                                            };
                                            ServerProjectId = (int)DevProjectId.ZALRONIX500;

                                            // Server status message is not satisfied. Set nulls.
                                            ServerAppRev = null;
                                            // Legacy replies carry no revision or controller data,
                                            // so values left over from an earlier connection are
                                            // cleared before the state is reported.
                                            ServerHwRev = null;
                                            ServerAppRev = null;
                                            ServerControllerId = ControllerId.Unknown;

                                            // Indicate device server found and in LEGACY FW mode
                                            ServerState = DevState.LegacyFw;
                                        }
                                    }
                                }
                            }
                        }

                        // Abate polling if idle for a while (eg. stop jamming the port when no device server is found active)
                        if (_idleStopWatch.ElapsedMilliseconds > _connTimeout * 5)
                        {
                            // This fires once there has been no traffic for more than 10000 ms
                            // (five times _connTimeout). It assigns Unknown on every pass after
                            // that, but the change event fires only once because the value stays
                            // the same. The async restart methods rely on this state to report an
                            // unresponsive device.
                            ServerState = DevState.Unknown;
                        }

                        // Yield some CPU time
                        if (!_terminated) Thread.Sleep(100);
                    } // _isDevAlive

                    // If the device server found...
                    if (_isDevAlive)
                    {
                        // Reset flag
                        _reconnectRequested = false;

                        // Get server info. Use timeout value shorter than sending period to avoid overlapping of the command condition
                        GetServerInfo();

                        // Periodic polling for aliveness
                        // Indicate device connected mode
                        DevConnected = true;
                        // GetServerInfo's result is ignored, so the connection is declared even if
                        // the info request timed out or failed to parse. It runs before
                        // DevConnected is set, so subscribers of EventConnectionFound already see
                        // the new info properties.
                        OnConnectionFound();
                    }
                } // !DevConnected
                else
                {
                    // Check aliveness of the connected device
                    // as reconnect is not specifically requested

                    // Prepone checking for aliveness
                    if (_connAlivenessStopWatch.ElapsedMilliseconds >= _connAlivenessCycle)
                    {
                        // Sends a scan post every 250 ms or more. The device's answers arrive
                        // through NotificationReceivedHandler, which restarts both stopwatches;
                        // that is what keeps the 2000 ms idle check below from firing.
                        _connAlivenessStopWatch.Restart();

                        // Ping the connected device
                        SendPost(Command.ScanPost, null);
                    }

                    // Check idle time and disconnect if server is not active anymore
                    if (_idleStopWatch.ElapsedMilliseconds >= _connTimeout || _reconnectRequested)
                    {
                        // Reset flags anf counters
                        _idleStopWatch.Restart();
                        // Both stopwatches restart so the search loop starts with fresh timers.
                        // The first probe then waits 1000 ms, and the fall back to Unknown needs a
                        // further 10000 ms of silence.
                        _connAlivenessStopWatch.Restart();
                        _reconnectRequested = false;

                        // Lost device
                        _isDevAlive = false;
                        // Clearing _isDevAlive makes SendRequest refuse commands with
                        // ErrorDevNotConnected until the device answers again, and it sends the
                        // loop back into the search branch on its next pass.
                        DevConnected = false;
                        OnConnectionLost();
                    }

                    // Yield some CPU time
                    Thread.Sleep(50);
                } // DevConnected
            } // !_terminated
        }

        /// <summary>
        /// Prolong connection by resetting the idle timer
        /// </summary>
        private void KeepConnectionAlive()
        {
            // Reset idle time measurement
            _idleStopWatch.Restart();

            // Reset connection aliveness stopwatch
            _connAlivenessStopWatch.Restart();

            // Indicate device server found
            _isDevAlive = true;
            // Every valid response or notification sets the state to Application. A device that
            // answers while the state is Restarting or Bootloader therefore flips it to
            // Application. This is also the only place where _isDevAlive becomes true.
            ServerState = DevState.Application;
        }

        /// <summary>
        /// Read server information
        /// </summary>
        private void GetServerInfo()
        {
            // The DevInfo result is discarded; the call is made for its side effect of updating
            // ServerAppRev, ServerControllerId and ServerHwRev.
            GetDeviceInfo(out _);
        }

        #region COSMIC command set

        /// <summary>
        /// Command status code
        /// </summary>
        private enum CmdStatus
        {
            /// <summary>
            /// These values travel in the second byte of every message. Requests and posts always
            /// send Ok there, and SendRequest maps any other value in a response to a CmdResult
            /// error.
            /// </summary>
            Ok = 0x00,
            ErrorUnknown = 0x80,
            ErrorNotSupported = 0x81,
            ErrorInvalidData = 0x82,
            ErrorBusy = 0x83,
            ErrorStateNotAllowed = 0x84,
            ErrorInvalidAccess = 0x85,
        }

        /// <summary>
        /// Command ID code
        /// </summary>
        private enum Command
        {
            /// <summary>
            /// ScanPost is only posted and ScanNotify only arrives as a notification. The remaining
            /// codes are request IDs that the device must echo back in the first byte of its
            /// response.
            /// </summary>
            ScanPost = 0x80,
            ScanNotify = 0xC0,
            DevInfoReadReq = 0x00,
            DevResetWriteReq = 0x01,
            EnterBootloaderWriteReq = 0x02,
            ParamValueReadReq = 0x10,
            ParamValueWriteReq = 0x11,
            ParamReloadWriteReq = 0x12,
            ParamSaveWriteReq = 0x13,
            MeasReadReq = 0x20,
        }

        #endregion // COSMIC command set

        #region COSMIC message definitions

        /// <summary>
        /// COSMIC message information
        /// </summary>
        private struct MsgInfo
        {
            /// <summary>
            /// Data holds only the bytes after the two header bytes, and it is null when the
            /// message had none.
            /// </summary>
            public Command CID;
            public CmdStatus Status;
            public byte[] Data;
        }

        #endregion

        #region Server request/response messages

        /// <summary>
        /// Send request to the server and wait for the response
        /// </summary>
        /// <param name="command">Command code</param>
        /// <param name="data">Data field of command request message; <c>null</c> if there is not any</param>
        /// <param name="responseMsgInfo">Status information will be returned to the caller</param>
        /// <param name="timeout">Time in millisecond to wait for response</param>
        /// <returns>Command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        private CmdResult SendRequest(Command command, byte[] data, int timeout, out MsgInfo responseMsgInfo)
        {
            // Prepare messages buffer
            byte[] requestMsg = new byte[2 + (data != null ? data.Length : 0)];
            // The out value is filled before the alive check, so callers always get a defined
            // MsgInfo, even on the early return.
            responseMsgInfo = new MsgInfo { CID = Command.DevInfoReadReq, Status = CmdStatus.ErrorUnknown, Data = null };

            if (!_isDevAlive)
                return CmdResult.ErrorDevNotConnected;

            // Request layout: byte 0 is the command ID, byte 1 is the status (always Ok), then the
            // data bytes. A 2-byte data field gives a 4-byte message.
            requestMsg[0] = (byte)command;
            requestMsg[1] = (byte)CmdStatus.Ok;
            if (data != null)
            {
                data.CopyTo(requestMsg, 2);
            }

            // Send request message and wait for response
            CmdTransStatus msgStatus = _cmdTransport.SendRequestMsg(requestMsg, timeout, out var responseMsg);
            if (msgStatus != CmdTransStatus.Ok)
            {
                switch (msgStatus)
                {
                    // This is the only transport failure that can be silenced: it is not logged
                    // while paused, so scan timeouts during a pause or restart leave the log
                    // clean.
                    case CmdTransStatus.ErrorReceiveTimeout:
                        // Do not issue any complain because timeout usually occurs while device is in process of restarting
                        // or while checking serial port for aliveness
                        if (!_paused)
                        {
                            Logger.Error($"Timeout receiving response for command {command.ToString()}"); //$error
                        }
                        return CmdResult.ErrorReceiveTimeout;

                    case CmdTransStatus.ErrorSendFailed:
                        Logger.Error($"Failed to send request {command.ToString()} over UART port"); //$error
                        return CmdResult.ErrorSendFailed;

                    case CmdTransStatus.ErrorReceiveCancelled:
                        Logger.Warn($"Request {command.ToString()} has been cancelled"); //$warn
                        return CmdResult.ErrorCmdCancelled;

                    case CmdTransStatus.ErrorUnknown:
                        Logger.Error($"Unknow error on sending request {command.ToString()}"); //$error
                        return CmdResult.ErrorUnknown;

                    default:
                        Logger.Error($"Encountered error {msgStatus.ToString()} while sending request {command.ToString()}"); //$error
                        return CmdResult.ErrorUnknown;
                }
            }

            // Status message is not valid
            if (responseMsg.Length < 2)
            {
                // A response needs at least the command and status bytes. Anything shorter is
                // rejected before KeepConnectionAlive, so it does not count as device activity.
                Logger.Error($"Length of response for command {command.ToString()} is invalid"); //$error
                return CmdResult.ErrorInvalidResponse;
            }

            // Prolong connection
            KeepConnectionAlive();

            // Parse response message into response message buffer
            responseMsgInfo.CID = (Command)responseMsg[0];
            // KeepConnectionAlive has already run by this point, so a response with the wrong
            // command ID or an error status still counts as proof the device is alive.
            responseMsgInfo.Status = (CmdStatus)responseMsg[1];
            // The payload is copied into its own array. Example: a 7-byte response gives Data of
            // length 5, starting at response byte 2.
            if (responseMsg.Length > 2)
            {
                // Parse response data
                responseMsgInfo.Data = new byte[responseMsg.Length - 2];
                Array.Copy(responseMsg, 2, responseMsgInfo.Data, 0, responseMsgInfo.Data.Length);
            }
            else
            {
                responseMsgInfo.Data = null;
            }

            // Verify if the response has right command ID
            if (responseMsgInfo.CID != command)
            {
                // A mismatched ID is checked before the status, so an error status on someone
                // else's response is reported as ErrorInvalidResponse rather than as that status.
                Logger.Error($"Command ID of response for command {command.ToString()} is invalid"); //$error
                return CmdResult.ErrorInvalidResponse;
            }

            // Verify command status if any returned by the server
            if (responseMsgInfo.Status != CmdStatus.Ok)
            {
                // Each device status maps to one CmdResult and is logged. Status values outside
                // the enum fall to the default branch and come back as ErrorUnknown.
                switch (responseMsgInfo.Status)
                {
                    case CmdStatus.ErrorNotSupported:
                        Logger.Error($"Command {command.ToString()} is not supported by connected device"); //$error
                        return CmdResult.ErrorCmdNotSupported;

                    case CmdStatus.ErrorInvalidData:
                        Logger.Error($"Connected device encountered invalid request data while processing command {command.ToString()}"); //$error
                        return CmdResult.ErrorInvalidRequest;

                    case CmdStatus.ErrorInvalidAccess:
                        Logger.Error("Connected device failed to access the requested resource"); //$error
                        return CmdResult.ErrorInvalidAccess;

                    case CmdStatus.ErrorBusy:
                        Logger.Error("Device is busy"); //$error
                        return CmdResult.ErrorBusy;

                    case CmdStatus.ErrorStateNotAllowed:
                        Logger.Error("Current device state does not allow the firmware downloading"); //$error
                        return CmdResult.ErrorStateNotAllowed;

                    case CmdStatus.ErrorUnknown:
                        Logger.Error($"Connected device encountered unknown error on executing command {command.ToString()}"); //$error
                        return CmdResult.ErrorUnknown;

                    default:
                        Logger.Error($"The server returned {responseMsgInfo.Status.ToString()} while processing command {command.ToString()}"); //$error
                        return CmdResult.ErrorUnknown;
                }
            }

            // Return everything ok
            return CmdResult.Ok;
        }

        #endregion // Server request/response messages

        #region Server post messages

        /// <summary>
        /// Send post message to the server without waiting for response
        /// </summary>
        /// <param name="command">Post command code</param>
        /// <param name="data">Data field of command post message; <c>null</c> of there is not any</param>
        /// <returns>Command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        private CmdResult SendPost(Command command, byte[] data)
        {
            // Prepare a message buffer
            byte[] message = new byte[2 + (data != null ? data.Length : 0)];
            // Posts use the same [command, status Ok, data…] layout as requests but wait for no
            // answer. Replies to ScanPost come back through the notification handler instead.
            message[0] = (byte)command;
            message[1] = (byte)CmdStatus.Ok;
            if (data != null)
            {
                data.CopyTo(message, 2);
            }

            // Send the message
            CmdTransStatus msgStatus = _cmdTransport.SendPostMsg(message);
            if (msgStatus != CmdTransStatus.Ok)
            {
                switch (msgStatus)
                {
                    // The loop posts a scan every 100 to 250 ms, so send failures for ScanPost are
                    // not logged; failures of any other post still are.
                    case CmdTransStatus.ErrorSendFailed:
                        // Do not issue any complain on this failure in idle state
                        if (command != Command.ScanPost) Logger.Error($"Failed to send post message {command.ToString()} over UART port"); //$error
                        return CmdResult.ErrorSendFailed;

                    case CmdTransStatus.ErrorUnknown:
                        Logger.Error($"Unknow error on sending request {command.ToString()}"); //$error
                        return CmdResult.ErrorUnknown;

                    default:
                        Logger.Error($"Encountered error {msgStatus.ToString()} while sending post message {command.ToString()}"); //$error
                        return CmdResult.ErrorUnknown;
                }
            }

            // Return everything ok
            return CmdResult.Ok;
        }

        #endregion // Server post messages

        #region Server notifications

        /// <summary>
        /// Handler for processing incoming server notification over UART port
        /// </summary>
        /// <param name="message">Notification message</param>
        private void NotificationReceivedHandler(byte[] message)
        {
            // Status message is not valid
            if (message.Length < 2)
            {
                // Notifications shorter than two bytes are dropped without refreshing the idle
                // timer, so they cannot keep a connection open.
                Logger.Error("Length of a notification message received is invalid"); //$error
                return;
            }

            // Parse notification per COSMIC protocol
            MsgInfo notificationMsg;
            // The notification is split the same way SendRequest splits a response: ID, status,
            // and an optional payload copied from byte 2 on.
            notificationMsg.CID = (Command)message[0];
            notificationMsg.Status = (CmdStatus)message[1];
            if (message.Length > 2)
            {
                // Parse response data
                notificationMsg.Data = new byte[message.Length - 2];
                Array.Copy(message, 2, notificationMsg.Data, 0, notificationMsg.Data.Length);
            }
            else
            {
                // Processing runs before KeepConnectionAlive, so the identity properties are
                // already updated when the state setter raises its change event.
                notificationMsg.Data = null;
            }

            // Process server notification
            ProcessServerNotification(notificationMsg);

            // Prolong connection
            KeepConnectionAlive();
        }

        /// <summary>
        /// Process the server notification
        /// </summary>
        /// <param name="msgInfo">Notification message information</param>
        private void ProcessServerNotification(MsgInfo msgInfo)
        {
            switch (msgInfo.CID)
            {
                case Command.ScanNotify:
                    // Only an Ok ScanNotify with at least 10 data bytes is parsed. Shorter or
                    // failed scans are ignored, but the handler still counts them as activity.
                    if (msgInfo.Status == CmdStatus.Ok && msgInfo.Data != null && msgInfo.Data.Length >= 10)
                    {
                        // Payload layout: byte 0 is skipped, bytes 1–2 are the project ID, 3–4 the
                        // variant, 5–8 the four parts of the app version, 9 the controller ID, and
                        // 10–11 an optional hardware version.
                        int idx = 0;

                        // Firmware stack identifier (litte-endian)
                        idx += 1;

                        // Product ID (litte-endian)
                        ServerProjectId = Endianess.GetUInt16(msgInfo.Data, idx);
                        idx += 2;

                        // Product variant (bare/reduced/full) ID (litte-endian)
                        ServerVariantId = Endianess.GetUInt16(msgInfo.Data, idx);
                        idx += 2;

                        // Application firmware version
                        ServerAppRev = new Version(msgInfo.Data[idx], msgInfo.Data[idx + 1], msgInfo.Data[idx + 2], msgInfo.Data[idx + 3]);
                        idx += 4;

                        // MCU ID
                        ServerControllerId = Enum.IsDefined(typeof(ControllerId), (int)msgInfo.Data[idx])
                            ? (ControllerId)msgInfo.Data[idx]
                            : ControllerId.Unknown;
                        // A controller byte not defined in ControllerId becomes
                        // ControllerId.Unknown rather than an undefined enum value.
                        idx += 1;

                        // HW version (optional)
                        if (msgInfo.Data.Length >= idx + 2)
                        {
                            // With exactly 10 data bytes, idx is 10 and the check needs 12, so
                            // ServerHwRev keeps its earlier value. With 12 bytes it is read from
                            // bytes 10 and 11.
                            ServerHwRev = new Version(msgInfo.Data[idx], msgInfo.Data[idx + 1]);
                        }
                    }
                    break;

                default:
                    break;
            }
        }

        #endregion // Server notifications

        #region Public command APIs

        /// <summary>
        /// Obtain device information
        /// </summary>
        /// <param name="devInfo">Device information will be sent to the caller through this parameter</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult GetDeviceInfo(out DevInfo devInfo)
        {
            // devInfo starts as default, so on any failure the caller gets zeros and nulls, while
            // the result code carries the reason.
            devInfo = default;

            // Send the command
            var cmdResult = SendRequest(Command.DevInfoReadReq, null, _defaultTimeout, out var msgInfo);
            // Parsing needs an Ok result, a payload, and at least 12 bytes. Later fields move idx
            // by length bytes taken from the payload itself, so their offsets depend on the data.
            if (cmdResult == CmdResult.Ok && msgInfo.Data != null && msgInfo.Data.Length >= 12)
            {
                int idx = 0;

                // PID (litte-endian)
                devInfo.ProjectId = Endianess.GetUInt16(msgInfo.Data, idx);
                idx += 2;

                // Variant ID (litte-endian)
                devInfo.VariantId = Endianess.GetUInt16(msgInfo.Data, idx);
                idx += 2;

                // Description string
                int descLen = msgInfo.Data[idx];
                idx += 1;
                // The length byte counts the string's bytes including its last byte, which is left
                // out of the decode. Any other NUL characters at the ends are trimmed. Example: a
                // length of 3 at byte 4 decodes bytes 5–6, and idx moves from 5 to 8.
                devInfo.Desc = Encoding.UTF8.GetString(msgInfo.Data, idx, descLen - 1).Trim('\0');
                idx += descLen;

                // App FW version
                devInfo.FwVersion = new Version(msgInfo.Data[idx], msgInfo.Data[idx + 1], msgInfo.Data[idx + 2], msgInfo.Data[idx + 3]);
                // Besides filling devInfo, this updates the client's own revision and controller
                // properties. ServerProjectId and ServerVariantId are not updated here; only
                // notifications and the legacy probe set them.
                ServerAppRev = devInfo.FwVersion;
                idx += 4;

                // App FW build time
                int buildTimeLen = msgInfo.Data[idx];
                idx += 1;
                // Same scheme as the description. Continuing the example with a build-time length
                // of 1: the version takes bytes 8–11, the length is byte 12, no text bytes are
                // decoded, and idx moves to 14.
                devInfo.FwBuildTime = Encoding.UTF8.GetString(msgInfo.Data, idx, buildTimeLen - 1).Trim('\0');
                idx += buildTimeLen;

                // Controller ID
                devInfo.CtrlId = Enum.IsDefined(typeof(ControllerId), (int)msgInfo.Data[idx])
                    ? (ControllerId)msgInfo.Data[idx]
                    : ControllerId.Unknown;
                ServerControllerId = devInfo.CtrlId;
                idx += 1;

                // HW version (optional if app level)
                if (msgInfo.Data.Length >= idx + 2)
                {
                    devInfo.HwVersion = new Version(msgInfo.Data[idx], msgInfo.Data[idx + 1]);
                    ServerHwRev = devInfo.HwVersion;
                }
                // idx advances past the hardware slot even when it was absent. So in the running
                // example, the bootloader version needs at least 20 bytes and the hardware version
                // at least 17.
                idx += 2;

                // BL FW version (optional if app level)
                if (msgInfo.Data.Length >= idx + 2)
                {
                    devInfo.BlVersion = new Version(msgInfo.Data[idx], msgInfo.Data[idx + 1]);
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Reset device
        /// </summary>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ResetDev()
        {
            // This sends the reset and returns the device's answer only. It does not wait for the
            // restart and does not change ServerState.
            var cmdResult = SendRequest(Command.DevResetWriteReq, null, _defaultTimeout, out _);
            if (cmdResult != CmdResult.Ok)
            {
                Logger.Error($"Failed to reset device"); //$error
            }
            return cmdResult;
        }

        /// <summary>
        /// Reset device
        /// </summary>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public async Task<CmdResult> ResetDevAsync()
        {
            // Send the command
            var result = SendRequest(
                command: Command.DevResetWriteReq,
                data: null,
                timeout: _defaultTimeout,
                responseMsgInfo: out var _);

            // The remaining steps run only when the device accepted the reset. Otherwise the
            // failed result is returned and no reset events are raised.
            if (result == CmdResult.Ok)
            {
                // Device is restarting
                Logger.Info("Device is restarting..."); //$info

                // Wait until the device server is restarted and notifies its state
                await Task.Delay(200);
                OnDevResetStart();
                // The state is forced to Restarting so the wait below can detect the next state
                // report. It leaves Restarting when a response or notification sets Application,
                // or when the search loop finds a bootloader or marks the device Unknown.
                ServerState = DevState.Restarting;

                Stopwatch waitStopwatch = new Stopwatch();
                waitStopwatch.Start();

                // Polls every 200 ms for up to 15000 ms. An Unknown report needs the connected
                // branch to drop the link after 2000 ms of silence and then more than 10000 ms of
                // further silence, which fits inside this window.
                while (ServerState == DevState.Restarting && waitStopwatch.ElapsedMilliseconds < 15000)
                {
                    await Task.Delay(200);
                }

                waitStopwatch.Stop();

                // Only Unknown turns the result into an error. Any other final state, including
                // Bootloader or a wait that ran out while still Restarting, keeps the Ok result
                // from the request.
                if (ServerState == DevState.Unknown)
                {
                    // Device restart failed. Device is missing.
                    Logger.Error($"Restarting failed. Device is not responsive."); //$error
                    result = CmdResult.ErrorDevNotConnected;
                }
                else
                {
                    // Device info is refreshed only when the device came back in Application
                    // state, since SendRequest needs _isDevAlive, which KeepConnectionAlive has
                    // just set.
                    if (ServerState == DevState.Application)
                    {
                        // Update new server information
                        GetServerInfo();
                        Logger.Info("Device restarted"); //$info
                    }
                }

                OnDevResetDone();
            }

            return result;
        }

        /// <summary>
        /// Enter bootloader mode
        /// </summary>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult EnterBootloader()
        {
            // Like ResetDev, this only reports whether the device accepted the request and does
            // not wait for the mode change.
            var cmdResult = SendRequest(Command.EnterBootloaderWriteReq, null, _defaultTimeout, out _);
            if (cmdResult != CmdResult.Ok)
            {
                Logger.Error($"Failed to request the device to enter Bootloader mode"); //$error
            }
            return cmdResult;
        }

        /// <summary>
        /// Enter bootloader mode
        /// </summary>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public async Task<CmdResult> EnterBootloaderAsync()
        {
            // Send the command
            var result = SendRequest(
                command: Command.EnterBootloaderWriteReq,
                data: null,
                timeout: _defaultTimeout,
                responseMsgInfo: out var _);

            if (result == CmdResult.Ok)
            {
                // Device is restarting
                Logger.Info("Device is entering Bootloader mode..."); //$info

                // Wait until the device server is restarted and notifies its state
                await Task.Delay(200);
                OnDevResetStart();
                // The Bootloader state can only come from the search loop's probe. That probe runs
                // after the connected branch drops the link for being idle 2000 ms, and then at
                // most once every 1000 ms.
                ServerState = DevState.Restarting;

                Stopwatch waitStopwatch = new Stopwatch();
                waitStopwatch.Start();

                while (ServerState == DevState.Restarting && waitStopwatch.ElapsedMilliseconds < 15000)
                {
                    await Task.Delay(200);
                }

                waitStopwatch.Stop();

                // As in ResetDevAsync, only Unknown is an error. A device that answers in
                // Application state ends the wait with an Ok result and no log entry.
                if (ServerState == DevState.Unknown)
                {
                    // Device restart failed. Device is missing.
                    Logger.Error($"Entering Bootloader mode failed. Device is not responsive."); //$error
                    result = CmdResult.ErrorDevNotConnected;
                }
                else
                {
                    if (ServerState == DevState.Bootloader)
                    {
                        // If boot finished in bootloader mode...
                        Logger.Info("Device entered Bootloader mode"); //$info
                    }
                }

                OnDevResetDone();
            }

            return result;
        }

        /// <summary>
        /// Read raw parameter value by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="rawValue">Raw parameter value at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out byte[] rawValue)
        {
            rawValue = null;

            // Prepare parameter access data
            byte[] cmdData = new byte[2];
            // Request data is the 2-byte parameter ID. The response's data must echo it in bytes
            // 0–1, give the value length in bytes 2–3, and put the value from byte 4.
            Endianess.PutUInt16(cmdData, 0, (ushort)puc); //|<---- Puc ---->|

            // Send the command
            var cmdResult = SendRequest(Command.ParamValueReadReq, cmdData, _defaultTimeout, out var msgInfo);

            // Parse parameter value data
            if (cmdResult == CmdResult.Ok)
            {
                ushort pucReceived = Endianess.GetUInt16(msgInfo.Data, 0); // 0-1: Puc
                int lenReceived = Endianess.GetUInt16(msgInfo.Data, 2); // 2-3: len

                // The echoed ID and the exact total length must both match. Example: a 4-byte
                // value needs a length field of 4 and a data length of 8; a length field of 4 with
                // 9 data bytes is rejected as ErrorInvalidResponse.
                if (pucReceived == puc && (lenReceived + 4) == msgInfo.Data.Length)
                {
                    rawValue = new byte[lenReceived];
                    Array.Copy(msgInfo.Data, 4, rawValue, 0, lenReceived);
                }
                else
                {
                    cmdResult = CmdResult.ErrorInvalidResponse;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="string"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="stringValue">Parameter value as <see cref="string"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out string stringValue)
        {
            stringValue = string.Empty;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                try
                {
                    // The decode is UTF-8, and only trailing NUL characters are trimmed. Any
                    // exception during decoding turns into ErrorUnknown, and stringValue stays
                    // empty.
                    stringValue = Encoding.UTF8.GetString(rawValue).TrimEnd('\0');
                }
                catch
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="byte"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="byteValue">Parameter value as <see cref="byte"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out byte byteValue)
        {
            byteValue = 0;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                // Each typed overload requires the value length to match the type's size exactly.
                // Any other length returns ErrorUnknown and leaves the zero default in place.
                if (rawValue.Length == 1)
                {
                    byteValue = rawValue[0];
                }
                else
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="sbyte"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="sbyteValue">Parameter value as <see cref="sbyte"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out sbyte sbyteValue)
        {
            sbyteValue = 0;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                if (rawValue.Length == 1)
                {
                    // The cast reinterprets the byte as signed, so a raw 0xFF reads as -1.
                    sbyteValue = (sbyte)rawValue[0];
                }
                else
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="ushort"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="ushortValue">Parameter value as <see cref="ushort"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out ushort ushortValue)
        {
            ushortValue = 0;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                if (rawValue.Length == 2)
                {
                    // BitConverter uses the platform's byte order, while the raw overload reads
                    // the header fields with Endianess helpers.
                    ushortValue = BitConverter.ToUInt16(rawValue, 0);
                }
                else
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="short"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="shortValue">Parameter value as <see cref="short"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out short shortValue)
        {
            shortValue = 0;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                if (rawValue.Length == 2)
                {
                    shortValue = BitConverter.ToInt16(rawValue, 0);
                }
                else
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="uint"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="uintValue">Parameter value as <see cref="uint"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out uint uintValue)
        {
            uintValue = 0;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                if (rawValue.Length == 4)
                {
                    // Four bytes are required here. A 2-byte parameter read through this overload
                    // fails with ErrorUnknown instead of being widened.
                    uintValue = BitConverter.ToUInt32(rawValue, 0);
                }
                else
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Read parameter value as <see cref="int"/> type by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="intValue">Parameter value as <see cref="int"/> type at the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReadParam(int puc, out int intValue)
        {
            intValue = 0;

            var cmdResult = ReadParam(puc, out byte[] rawValue);
            if (cmdResult == CmdResult.Ok)
            {
                if (rawValue.Length == 4)
                {
                    intValue = BitConverter.ToInt32(rawValue, 0);
                }
                else
                {
                    cmdResult = CmdResult.ErrorUnknown;
                }
            }

            return cmdResult;
        }

        /// <summary>
        /// Write raw value to parameter by ID
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="value">Raw parameter value to be written to the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult WriteParam(int puc, byte[] value)
        {
            CmdResult cmdResult = CmdResult.ErrorUnknown;

            // A null value is not sent. The result stays ErrorUnknown, so the failure branch below
            // logs it.
            if (value != null )
            {
                // Prepare command data
                byte[] cmdData = new byte[4 + value.Length];
                // Command data layout: ID in bytes 0–1, value length in bytes 2–3, then the value
                // bytes. A 3-byte value gives 7 bytes of command data and a 9-byte request
                // message.
                Endianess.PutUInt16(cmdData, 0, (ushort)puc); //|   id   |
                Endianess.PutUInt16(cmdData, 2, (ushort)value.Length);
                Array.Copy(value, 0, cmdData, 4, value.Length);

                // Send the command
                cmdResult = SendRequest(Command.ParamValueWriteReq, cmdData, _defaultTimeout, out _);
            }

            if (cmdResult != CmdResult.Ok)
            {
                Logger.Error($"Failed to write to parameter 0x{puc:X4}"); //$error
            }
            else
            {
                // This branch is reached only after a successful send, which needs a non-null
                // value, so the hex dump always has an array to format.
                Logger.Debug($"Parameter 0x{puc:X4} has been written successfully. New value = 0x{BitConverter.ToString(value)}"); //$debug
            }


            return cmdResult;
        }

        /// <summary>
        /// Write value to parameter by ID. The value must be quantified type of value.
        /// </summary>
        /// <param name="puc">Parameter ID</param>
        /// <param name="value">quantified type of value to be written to the specified parameter ID</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult WriteParam(int puc, object value)
        {
            CmdResult cmdResult = CmdResult.ErrorUnknown;

            if (value != null)
            {
                // Prepare command data
                byte[] cmdData;

                // The exact runtime type is compared, so a boxed value's own type chooses the
                // encoding. Types not listed here, such as long or double, return
                // ErrorInvalidRequest without sending or logging.
                if (value.GetType() == typeof(Byte) || value.GetType() == typeof(SByte))
                {
                    cmdData = new byte[5]; // len = 5. First byte contains the value
                    Endianess.PutUInt16(cmdData, 2, 1);
                    // The signed value is cast to its two's-complement byte. For example,
                    // (sbyte)-2 is sent as 0xFE with a length field of 1.
                    cmdData[4] = value is sbyte sbyteValue ? (byte)sbyteValue : (byte)value;
                }
                else if (value.GetType() == typeof(UInt16) || value.GetType() == typeof(Int16))
                {
                    cmdData = new byte[6]; // len = 6. First two bytes contain the value, LowByte first.
                    Endianess.PutUInt16(cmdData, 2, 2);
                    // Both 16-bit types are written as the same unsigned bit pattern through
                    // Endianess.PutUInt16, for example (short)-1 as 0xFFFF.
                    Endianess.PutUInt16(cmdData, 4, value is short shortValue ? (ushort)shortValue : (ushort)value);
                }
                else if (value.GetType() == typeof(UInt32) || value.GetType() == typeof(Int32) || value.GetType() == typeof(Single))
                {
                    cmdData = new byte[8]; // len = 8. First four bytes contain the value, LowByte first.
                    Endianess.PutUInt16(cmdData, 2, 4);
                    // A float is sent as its 32-bit IEEE pattern, taken through BitConverter, not
                    // as a converted integer. For example, 1.0f becomes 0x3F800000, and an int is
                    // cast to its unsigned bit pattern.
                    UInt32 rawWord = value is int intValue ? (UInt32)intValue
                        : value is float floatValue ? BitConverter.ToUInt32(BitConverter.GetBytes(floatValue), 0)
                        : (UInt32)value;
                    Endianess.PutUInt32(cmdData, 4, rawWord);
                }
                else if (value.GetType() == typeof(Byte[]))
                {
                    byte[] rawValue = (byte[])value;
                    cmdData = new byte[4 + rawValue.Length];
                    Endianess.PutUInt16(cmdData, 2, (ushort)rawValue.Length);
                    Array.Copy(rawValue, 0, cmdData, 4, rawValue.Length);
                }
                else if (value.GetType() == typeof(string))
                {
                    // ASCII encoding turns characters outside ASCII into '?'. A terminating NUL is
                    // appended and counted in the length field. Example: "AB" gives 2 bytes, a
                    // length field of 3, and 7 bytes of command data.
                    byte[] rawValue = Encoding.ASCII.GetBytes((string)value);
                    cmdData = new byte[4 + rawValue.Length + 1];
                    Endianess.PutUInt16(cmdData, 2, (ushort)(rawValue.Length + 1)); // String must be null-terminated
                    Array.Copy(rawValue, 0, cmdData, 4, rawValue.Length);
                    cmdData[4 + rawValue.Length] = (byte)'\0';
                }
                else
                {
                    return CmdResult.ErrorInvalidRequest;
                }

                // The ID is written last because each branch sizes the buffer itself, and every
                // layout keeps the ID in bytes 0–1.
                Endianess.PutUInt16(cmdData, 0, (ushort)puc); //|   id   |

                // Send the command
                cmdResult = SendRequest(Command.ParamValueWriteReq, cmdData, _defaultTimeout, out _);
            }

            if (cmdResult != CmdResult.Ok)
            {
                Logger.Error($"Failed to write to parameter 0x{puc:X4}"); //$error
            }
            else
            {
                Logger.Info($"Parameter 0x{puc:X4} has been written successfully");
            }


            return cmdResult;
        }

        /// <summary>
        /// Reload parameters from NVM
        /// </summary>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult ReloadParams()
        {
            // Uses the default 750 ms timeout, and neither the request nor the response carries
            // data.
            var cmdResult = SendRequest(Command.ParamReloadWriteReq, null, _defaultTimeout, out _);
            if (cmdResult != CmdResult.Ok)
            {
                Logger.Error($"Failed to reload parameters"); //$error
            }
            return cmdResult;
        }

        /// <summary>
        /// Save parameters to NVM
        /// </summary>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult SaveParams()
        {
            // Saving uses the longer _connTimeout of 2000 ms instead of the 750 ms default for
            // other requests.
            var cmdResult = SendRequest(Command.ParamSaveWriteReq, null, _connTimeout, out _);
            if (cmdResult != CmdResult.Ok)
            {
                Logger.Error($"Failed to save and apply parameters"); //$error
            }
            return cmdResult;
        }

        /// <summary>
        /// Obtain current runtime measurements.
        /// </summary>
        /// <param name="arfMeas">Runtime measurement value</param>
        /// <returns>The command execution result; <see cref="CmdResult.Ok"/> if successful</returns>
        public CmdResult GetRuntimeMeasurements(out ZalronixMeas arfMeas)
        {
            // A fresh measurement object is returned even on failure, so callers never get null.
            arfMeas = new ZalronixMeas();

            // Request runtime diagnostics
            List<Byte> reqData = new List<byte> { 1, 2 }; // Request ZALRONIX and Error Code

            // Query the measurements by sending command
            var cmdResult = SendRequest(Command.MeasReadReq, reqData.ToArray(), 1000, out var msgInfo);

            // Parse parameter value data
            if (cmdResult == CmdResult.Ok && msgInfo.Data != null)
            {
                int idxRating = 0; // Rating ID = 0 initially
                // The reply is a series of records, each a one-byte ID followed by a value whose
                // size the ID fixes. The loop stops at the end of the data or at the first unknown
                // ID, which sets ErrorInvalidResponse.
                while (cmdResult == CmdResult.Ok && idxRating < msgInfo.Data.Length)
                {
                    int measId = msgInfo.Data[idxRating++];
                    switch (measId)
                    {
                        case 1: // ZALRONIX
                            // A truncated value is skipped but idx still advances past the end,
                            // which ends the loop with the result still Ok. The raw value is
                            // divided by 100000000, so 150000000 becomes 1.5.
                            if (idxRating + 4 <= msgInfo.Data.Length)
                            {
                                arfMeas.ZalronixLambda = Endianess.GetUInt32(msgInfo.Data, idxRating) / 100000000.0; // 0-3: zalronix
                            }
                            idxRating += 4;
                            break;

                        case 2: // Error code
                            if (idxRating + 2 <= msgInfo.Data.Length)
                            {
                                int rawCode = Endianess.GetUInt16(msgInfo.Data, idxRating); // 0-1: errorCode
                                // An error code not defined in ZalronixErrorCode is stored as
                                // UnknownErrorCode rather than as an undefined enum value.
                                arfMeas.ErrorCode = (ZalronixErrorCode)(Enum.IsDefined(typeof(ZalronixErrorCode), rawCode) ? rawCode : (int)ZalronixErrorCode.UnknownErrorCode);
                            }
                            idxRating += 2;
                            break;
                        default:
                            Logger.Error($"Unknown measurement ID {measId}"); //$error
                            // Setting the error result also ends the loop, so records after an
                            // unknown ID are not parsed, while values read before it stay in
                            // arfMeas.
                            cmdResult = CmdResult.ErrorInvalidResponse;
                            break;
                    }
                }
            }

            return cmdResult;
        }
        #endregion // Public command APIs
    }
}
