using System;
using System.Diagnostics;
using System.Threading;
using IxleBex;
using ZalronixDevice;

namespace IxleBex.Tests
{
    /// <summary>
    /// A device stand-in joined to the program's client the way ZalronixDev joins them.
    /// </summary>
    sealed class DeviceConnection : IDisposable
    {
        // The client's task and the tests block pool threads while the port's DataReceived
        // callbacks queue on the same pool; a larger pool keeps those callbacks from waiting.
        static DeviceConnection() => ThreadPool.SetMinThreads(32, 32);

        public SimulatedZalronix Device { get; }
        public CmdDataLink DataLink { get; }
        public CmdClient Client { get; }

        public DeviceConnection(int variant = 3, DeviceMode mode = DeviceMode.Application)
        {
            Device = new SimulatedZalronix(variant, mode);
            DataLink = new CmdDataLink(new SerialPortInfo { ComPortName = Device.PortName, DeviceId = "TEST" + variant });
            Client = new CmdClient(DataLink);
        }

        /// <summary>Opens the client and waits until it reports the device connected.</summary>
        public DeviceConnection Connected()
        {
            Client.Open();
            if (!WaitFor(() => Client.DevConnected, 5000))
                throw new TimeoutException("The device stand-in did not connect");
            return this;
        }

        public static bool WaitFor(Func<bool> condition, int timeoutMs)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            Client.Dispose();
            DataLink.Dispose();
            Device.Dispose();
        }
    }
}
