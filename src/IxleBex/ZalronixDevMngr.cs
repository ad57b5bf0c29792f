/*
 * Runs a background scan loop that keeps DevList in step with the serial ports reported by
 * SerialPortMngr. Each pass refreshes the port list and closes and drops devices whose port is
 * gone or whose state is Unknown. It then creates a device for each new port and keeps it if
 * ReadDevInfo succeeds, raising EventDevRemoved and EventDevConnected with the changed devices. A
 * pass runs when SerialPortMngr signals a port change or after 5 s, whichever comes first, and
 * Start and Stop control the loop through a cancellation token.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;

namespace IxleBex
{
    class ZalronixDevMngr : ObservableObject, IDisposable
    {
        // Singleton instance
        private static readonly ZalronixDevMngr _instance = new ZalronixDevMngr();
        public static ZalronixDevMngr Instance => _instance;

        public delegate void EventDevRemovedHandler(System.Collections.Generic.List<ZalronixDev> removedDevList);
        public event EventDevRemovedHandler EventDevRemoved;
        private void OnDevRemoved(System.Collections.Generic.List<ZalronixDev> removedDevList) { EventDevRemoved?.Invoke(removedDevList); }

        public delegate void EventDevConnectedHandler(System.Collections.Generic.List<ZalronixDev> connectedDevList);
        public event EventDevConnectedHandler EventDevConnected;
        private void OnDevConnected(System.Collections.Generic.List<ZalronixDev> connectedDevList) { EventDevConnected?.Invoke(connectedDevList); }

        /// <summary>
        /// Replaced by Start after Stop has cancelled it; a running loop keeps the token it was
        /// started with.
        /// </summary>
        private CancellationTokenSource _cancelTokenSource = new CancellationTokenSource();
        private readonly EventWaitHandle _scanRequestSignal = new EventWaitHandle(false, EventResetMode.AutoReset);

        private bool _started;

        public System.Collections.Generic.List<ZalronixDev> DevList { get => _devList; private set { Set(ref _devList, value); } }
        private System.Collections.Generic.List<ZalronixDev> _devList = new System.Collections.Generic.List<ZalronixDev>();

        private const int SCAN_TIMEOUT = 5000;

        private ZalronixDevMngr()
        {
            // Reading SerialPortMngr.Instance here also creates that singleton and starts its
            // device watcher.
            SerialPortMngr.Instance.EventPortChanged += () => { _scanRequestSignal.Set(); };
        }

        public void Start()
        {
            // _started is cleared only when RunService leaves its loop, so a Start that comes
            // after Stop but before the loop has ended is ignored.
            if (!_started)
            {
                _started = true;
                // A Stop cancelled the last token, so each start takes a new one.
                if (_cancelTokenSource.IsCancellationRequested) _cancelTokenSource = new CancellationTokenSource();
                Task.Run(() => { RunService(_cancelTokenSource.Token); });
            }
        }

        public void Stop()
        {
            if (_started)
            {
                _cancelTokenSource.Cancel();
                // Wakes the loop from its wait so it sees the cancellation at once instead of
                // after up to 5 s.
                _scanRequestSignal.Set();
            }
        }

        private void RunService(CancellationToken cancellationToken)
        {
            // Drops a signal set before the loop began; the first pass scans anyway.
            _scanRequestSignal.Reset();
            while (!cancellationToken.IsCancellationRequested)
            {
                SerialPortMngr.Instance.RefreshZalronix500PortList();
                var portList = SerialPortMngr.Instance.Zalronix500PortList;

                // process removed ports
                var removedDevList = DevList.Where(d1 => d1.DevState == DevState.Unknown || portList.All(d2 => d2.DeviceId != d1.DeviceId))
                    .ToList();
                // Removed devices are those in state Unknown and those whose DeviceId no longer
                // appears in the port list; each is closed before it leaves DevList.
                removedDevList.ForEach(dev =>
                {
                    dev.Commander.Close();
                    // DevList is changed in place, not through its setter, so these edits raise no
                    // property change.
                    DevList.Remove(dev);
                });
                if (removedDevList.Count > 0)
                {
                    OnDevRemoved(removedDevList);
                }

                // process add ports and read device information
                var addedPortList = portList.Where(d1 => DevList.All(d2 => d1.DeviceId != d2.DeviceId)).ToList();
                System.Collections.Generic.List<ZalronixDev> connectedDevList = new System.Collections.Generic.List<ZalronixDev>();
                // A port whose ReadDevInfo fails is not added, so it counts as new again and is
                // retried on the next pass.
                addedPortList.ForEach(portInfo =>
                {
                    ZalronixDev dev = new ZalronixDev(portInfo);
                    if (dev.ReadDevInfo())
                    {
                        connectedDevList.Add(dev);
                        DevList.Add(dev);
                    }
                });
                
                // notify if connected devices
                if (connectedDevList.Count > 0)
                {
                    OnDevConnected(connectedDevList);
                }

                // wait for refresh event
                _scanRequestSignal.WaitOne(SCAN_TIMEOUT);
            }
            _started = false;
        }

        public void Dispose()
        {
            // Only releases the token source and the signal; it does not stop a running loop.
            _cancelTokenSource.Dispose();
            _scanRequestSignal.Dispose();
        }
    }
}
