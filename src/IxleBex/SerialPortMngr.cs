/*
 * Keeps a list of serial ports that belong to one kind of USB device and reports when the
 * machine's devices change. A WMI watcher on Win32_DeviceChangeEvent, started by the singleton's
 * private constructor, feeds OnPortChanged, which folds bursts of events into one EventPortChanged
 * call. RefreshZalronix500PortList queries WMI for port entities and keeps those whose device ID
 * has three fixed markers. For each it builds a SerialPortInfo with a trimmed device ID and the
 * matching COM name.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;

namespace IxleBex
{
    /// <summary>
    /// Class that detects changes on serial ports and automatically updates serial port list
    /// </summary>
    public class SerialPortMngr : ObservableObject, IDisposable
    {
        private static readonly SerialPortMngr _instance = new SerialPortMngr();
        private readonly ManagementEventWatcher _watcher;
        private bool _eventHandling;

        public static SerialPortMngr Instance => _instance;

        public delegate void EventPortChangedHandler();
        public event EventPortChangedHandler EventPortChanged;
        private void OnPortChanged()
        {
            // Each event restarts the stopwatch, but only the first one starts a waiting task,
            // which fires once 1000 ms pass without a new event. Example: events at 0, 300 and 700
            // ms give one EventPortChanged at about 1700 to 1800 ms.
            _eventStopwatch.Restart();
            if (!_eventHandling)
            {
                _eventHandling = true;
                Task.Run(() =>
                {
                    // Wait for ports to settle
                    while (_eventStopwatch.ElapsedMilliseconds < 1000)
                    {
                        Thread.Sleep(100);
                    }
                    // Cleared first, so a change that comes while the handler runs starts a new wait.
                    _eventHandling = false;
                    EventPortChanged?.Invoke();
                });
            }
        }

        public System.Collections.Generic.List<SerialPortInfo> Zalronix500PortList { get; private set; }

        private readonly Stopwatch _eventStopwatch = new Stopwatch(); // rapid change protection

        private SerialPortMngr()
        {
            // watch port change
            var q = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");  // detects serial port added or removed
            // This event fires for any device change, not only serial ports; the handler only
            // leads to a later rescan.
            _watcher = new ManagementEventWatcher(q);
            _watcher.EventArrived += (sender, eventArgs) => OnPortChanged();
            _watcher.Start();
        }

        public void RefreshZalronix500PortList()
        {
            System.Collections.Generic.List<SerialPortInfo> portInfoList = new System.Collections.Generic.List<SerialPortInfo>();
            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE (Name LIKE '%COM%' AND PNPClass = 'Ports')"))
            {
                var zalronixPorts = searcher.Get().Cast<ManagementBaseObject>();
                string[] portNames = SerialPort.GetPortNames();
                // Each matching entity is parsed in its own try, so a malformed entry is skipped
                // without losing the rest.
                zalronixPorts.Where(r => r["PNPClass"].ToString() == "Ports").ToList().ForEach(port =>
                {
                    string deviceId = port["DeviceID"].ToString();
                    if (!string.IsNullOrEmpty(deviceId) && deviceId.Contains("FTDI") && deviceId.Contains("VID_0403") && deviceId.Contains("PID_6015"))
                    {
                        try
                        {
                            // The device ID is cut before its last backslash, then taken after its
                            // last '+'; an ID with no backslash throws here and the port is
                            // skipped. Example: P+Q+XYZA\0000 gives XYZA, and the trailing A is
                            // then dropped to give XYZ.
                            string id = deviceId.Remove(deviceId.LastIndexOf("\\", StringComparison.InvariantCulture)).Substring(deviceId.LastIndexOf("+", StringComparison.InvariantCulture) + 1);
                            if (id.EndsWith("A"))
                            {
                                id = id.Remove(id.Length - 1);
                            }
                            string description = port["Name"].ToString();
                            // Matches the name with its parentheses, so COM1 does not match a
                            // description containing (COM10); ComPortName stays null when no
                            // current port name appears.
                            string portName = portNames.Where(n => description.Contains("(" + n + ")")).FirstOrDefault();
                            portInfoList.Add(new SerialPortInfo { Description = description, ComPortName = portName, DeviceId = id.Replace("ZALRONIX5C", "") });
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                });
            }
            // A new list is assigned on each call and no property change is raised; a list read
            // earlier keeps its old contents.
            Zalronix500PortList = portInfoList;
        }

        public void Dispose()
        {
            _watcher.Stop();
            _watcher.Dispose();
        }
    }

    public class SerialPortInfo
    {
        public string Description { get; set; }
        public string ComPortName { get; set; }
        public string DeviceId { get; set; }
    }
}
