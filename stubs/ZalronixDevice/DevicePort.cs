// Part of the ZALRONIX500 device stand-in: the device's end of the serial line. On Linux it is
// the master side of a new pseudo-terminal, whose slave path the program opens as its port; the
// stand-in keeps the slave open itself (set raw), so the program may close and reopen the port.
// Given a port name (for example one end of a virtual null-modem pair on Windows), it opens that
// port instead.
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace ZalronixDevice
{
    interface IDevicePort : IDisposable
    {
        string Name { get; }

        /// <summary>Reads what has arrived within the timeout; 0 when nothing did.</summary>
        int Read(byte[] buffer, int timeoutMs);

        void Write(byte[] data);
    }

    sealed class SerialDevicePort : IDevicePort
    {
        private readonly SerialPort _port;

        public SerialDevicePort(string name)
        {
            _port = new SerialPort(name, 9600, Parity.None, 8, StopBits.One);
            _port.Open();
        }

        public string Name => _port.PortName;

        public int Read(byte[] buffer, int timeoutMs)
        {
            _port.ReadTimeout = timeoutMs;
            try { return _port.Read(buffer, 0, buffer.Length); }
            catch (TimeoutException) { return 0; }
        }

        public void Write(byte[] data) => _port.Write(data, 0, data.Length);

        public void Dispose() => _port.Dispose();
    }

    sealed class PseudoTerminalPort : IDevicePort
    {
        private const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1, TCSANOW = 0;
        private readonly int _master, _slave;

        public PseudoTerminalPort()
        {
            _master = posix_openpt(O_RDWR | O_NOCTTY);
            if (_master < 0 || grantpt(_master) != 0 || unlockpt(_master) != 0)
                throw new InvalidOperationException("Cannot create a pseudo-terminal");
            Name = Marshal.PtrToStringAnsi(ptsname(_master));
            _slave = open(Name, O_RDWR | O_NOCTTY);
            var termios = new byte[128];
            tcgetattr(_slave, termios);
            cfmakeraw(termios);
            tcsetattr(_slave, TCSANOW, termios);
        }

        public string Name { get; }

        public int Read(byte[] buffer, int timeoutMs)
        {
            var fds = new[] { new PollFd { fd = _master, events = POLLIN } };
            if (poll(fds, 1, timeoutMs) <= 0 || (fds[0].revents & POLLIN) == 0) return 0;
            return Math.Max(0, (int)read(_master, buffer, buffer.Length));
        }

        public void Write(byte[] data) => write(_master, data, data.Length);

        public void Dispose()
        {
            close(_slave);
            close(_master);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc")] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc")] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, ulong count, int timeoutMs);
        [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    }
}
