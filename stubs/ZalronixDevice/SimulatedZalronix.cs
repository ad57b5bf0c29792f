// Stand-in for a ZALRONIX500 wide-band lambda controller on a serial port (no device is here).
// Application mode speaks the program's protocol: framing (sync AA 33 55 CC, length, checksum,
// 0xFF stuffing after a sync inside a frame), exchanges (id, type) and COSMIC messages. It keeps
// each setting as a saved and a working value. Bootloader mode answers the "#N#V#" probe;
// legacy mode answers the old F1/S1 ping and the old enter-bootloader packet. The bootloader also
// serves the fw-bmsp stand-in, one text line a request: "$I" chip id, "$E" erase, "$W <offset>
// <hex>" write, "$R <offset> <length>" read back, "$G" run; after a run it is in application
// mode and reports the version and ids of the image written (its 128-byte descriptor).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace ZalronixDevice
{
    public enum DeviceMode { Application, Bootloader, Legacy }

    public sealed class SimulatedZalronix : IDisposable
    {
        private static readonly byte[] Sync = { 0xAA, 0x33, 0x55, 0xCC };
        private const byte Stuff = 0xFF;
        private const byte Request = 0, Response = 1, Post = 2, Notification = 3;
        private const byte StatusOk = 0x00, StatusNotSupported = 0x81, StatusInvalidData = 0x82, StatusInvalidAccess = 0x85;
        private const ushort FirstSetting = 0x0100;

        private readonly IDevicePort _port;
        private readonly Thread _thread;
        private readonly object _sync = new object();
        private readonly List<byte> _frame = new List<byte>();
        private readonly List<byte> _raw = new List<byte>();
        private readonly StringBuilder _line = new StringBuilder();
        private List<byte> _flash;      // null while the factory application is in flash
        private readonly Dictionary<ushort, byte[]> _saved = new Dictionary<ushort, byte[]>();
        private readonly Dictionary<ushort, byte[]> _working = new Dictionary<ushort, byte[]>();
        private bool _stuffed;
        private byte _notificationId;
        private DateTime _silentUntil = DateTime.MinValue;
        private volatile bool _stop;

        /// <param name="variant">1, 2 or 3 (ZALRONIX500v2CAN R1, R2, v3CAN)</param>
        /// <param name="mode">the mode it starts in</param>
        /// <param name="portName">a port to open; none makes a pseudo-terminal (Linux)</param>
        public SimulatedZalronix(int variant = 3, DeviceMode mode = DeviceMode.Application, string portName = null)
        {
            Variant = variant;
            Mode = mode;
            Description = $"ZALRONIX500 variant {variant}";
            ResetSettings();

            _port = portName == null ? new PseudoTerminalPort() : new SerialDevicePort(portName);
            _thread = new Thread(Run) { IsBackground = true, Name = "ZALRONIX500 stand-in" };
            _thread.Start();
        }

        /// <summary>The port the program opens.</summary>
        public string PortName => _port.Name;

        public DeviceMode Mode { get; private set; }
        public int ProjectId { get; private set; } = 1;
        public int Variant { get; private set; }
        public Version AppVersion { get; private set; } = new Version(1, 2, 0, 5);
        public string Description { get; private set; }
        public string BuildTime { get; private set; } = "2024-05-01 12:00:00";
        public Version HardwareVersion { get; } = new Version(1, 0);
        public Version BootloaderVersion { get; } = new Version(1, 2);

        /// <summary>A silent device ignores everything it receives.</summary>
        public bool Silent { get; set; }

        /// <summary>
        /// Lambda and ErrorCode are only what the test sets, and command 0x20 reports them
        /// unchanged; a real controller reports what it measures.
        /// </summary>
        public double Lambda { get; set; } = 1.0;
        public ushort ErrorCode { get; set; }

        /// <summary>The working value of a setting, as it reads back.</summary>
        public byte[] Setting(ushort puc) { lock (_sync) return _working[puc]; }

        public void Dispose()
        {
            _stop = true;
            _thread.Join();
            _port.Dispose();
        }

        private void ResetSettings()
        {
            lock (_sync)
                foreach (var (puc, value) in DefaultSettings())
                    _saved[puc] = _working[puc] = value;
        }

        private IEnumerable<(ushort, byte[])> DefaultSettings()
        {
            yield return (0x0000, BitConverter.GetBytes((ushort)ProjectId));
            yield return (0x0001, BitConverter.GetBytes((ushort)Variant));
            yield return (0x0002, Terminated(Description));
            yield return (0x0003, new[] { (byte)AppVersion.Major, (byte)AppVersion.Minor, (byte)AppVersion.Build, (byte)AppVersion.Revision });
            yield return (0x0004, Terminated(BuildTime));
            yield return (0x0005, new[] { (byte)HardwareVersion.Major, (byte)HardwareVersion.Minor });
            yield return (0x0100, BitConverter.GetBytes(0x7E5u));   // CAN id
            yield return (0x0101, new byte[] { 0 });                // CAN frame format
            yield return (0x0102, new byte[] { 1 });                // CAN baud rate
            yield return (0x0103, new byte[] { 1 });                // CAN termination resistor
            yield return (0x0110, new byte[] { 0 });                // OBD2 PID
            yield return (0x0111, new byte[] { 10 });               // data update rate
            yield return (0x0112, new byte[] { 0 });                // interface type
            yield return (0x0113, new byte[] { 0 });                // lambda range
        }

        private static byte[] Terminated(string text) => Encoding.UTF8.GetBytes(text + "\0");

        private void Run()
        {
            var buffer = new byte[512];
            while (!_stop)
            {
                int count = _port.Read(buffer, 50);
                if (Silent || DateTime.UtcNow < _silentUntil) continue;
                for (int i = 0; i < count; i++)
                {
                    if (Mode == DeviceMode.Application) FeedFrame(buffer[i]);
                    else FeedRaw(buffer[i]);
                }
            }
        }

        #region Application mode

        /// <summary>Collects one frame, undoing the stuffing, as the program's data link does.</summary>
        private void FeedFrame(byte octet)
        {
            if (_frame.Count < Sync.Length)
            {
                if (octet == Sync[_frame.Count]) _frame.Add(octet);
                else { _frame.Clear(); if (octet == Sync[0]) _frame.Add(octet); }
                return;
            }

            if (_frame.Count > Sync.Length && !_stuffed && _frame.Skip(_frame.Count - 4).SequenceEqual(Sync))
            {
                if (octet == Stuff) { _stuffed = true; return; }
                _frame.Clear();
                _frame.AddRange(Sync);      // a new frame starts here
            }
            _stuffed = false;
            _frame.Add(octet);

            if (_frame.Count > 8 && _frame.Count == _frame[5])
            {
                var frame = _frame.ToArray();
                _frame.Clear();
                ushort checksum = BitConverter.ToUInt16(frame, 6);
                frame[6] = frame[7] = 0;
                if (Checksum(frame) == checksum)
                    OnPacket(frame.Skip(8).ToArray());
            }
        }

        private static ushort Checksum(byte[] frame) => (ushort)~frame.Aggregate(0, (sum, b) => (ushort)(sum + b));

        private void SendPacket(byte exchangeId, byte type, byte[] message)
        {
            var frame = new List<byte>(Sync) { 0, (byte)(message.Length + 10), 0, 0, exchangeId, type };
            frame.AddRange(message);
            var raw = frame.ToArray();
            BitConverter.GetBytes(Checksum(raw)).CopyTo(raw, 6);

            var stuffed = new List<byte>(raw.Take(4));
            for (int i = 4; i < raw.Length; i++)
            {
                stuffed.Add(raw[i]);
                if (stuffed.Count >= 8 && stuffed.Skip(stuffed.Count - 4).SequenceEqual(Sync))
                    stuffed.Add(Stuff);
            }
            _port.Write(stuffed.ToArray());
        }

        private void OnPacket(byte[] packet)
        {
            if (packet.Length < 4) return;
            byte exchangeId = packet[0], type = packet[1], command = packet[2];
            var data = packet.Skip(4).ToArray();

            if (type == Post)
            {
                if (command == 0x80)
                    SendPacket(_notificationId++, Notification, new byte[] { 0xC0, StatusOk }.Concat(ScanNotify()).ToArray());
                return;
            }
            if (type != Request) return;

            byte status = Handle(command, data, out var reply);
            SendPacket(exchangeId, Response, new[] { command, status }.Concat(reply).ToArray());

            if (status != StatusOk) return;
            if (command == 0x01)            // restart: silent a moment, the saved settings come back
            {
                lock (_sync)
                    foreach (var puc in _saved.Keys) _working[puc] = _saved[puc];
                _silentUntil = DateTime.UtcNow.AddSeconds(1);
            }
            else if (command == 0x02)       // enter the bootloader
            {
                _raw.Clear();
                Mode = DeviceMode.Bootloader;
            }
        }

        private byte[] ScanNotify()
        {
            var data = new List<byte> { 0x01 };
            data.AddRange(BitConverter.GetBytes((ushort)ProjectId));
            data.AddRange(BitConverter.GetBytes((ushort)Variant));
            data.AddRange(new[] { (byte)AppVersion.Major, (byte)AppVersion.Minor, (byte)AppVersion.Build, (byte)AppVersion.Revision });
            data.Add((byte)Variant);        // controller id: ATSAMC21E16A, E18A, G18A
            data.AddRange(new[] { (byte)HardwareVersion.Major, (byte)HardwareVersion.Minor });
            return data.ToArray();
        }

        private byte Handle(byte command, byte[] data, out byte[] reply)
        {
            reply = Array.Empty<byte>();
            switch (command)
            {
                case 0x00:                  // device information
                    var info = new List<byte>();
                    info.AddRange(BitConverter.GetBytes((ushort)ProjectId));
                    info.AddRange(BitConverter.GetBytes((ushort)Variant));
                    var desc = Terminated(Description);
                    info.Add((byte)desc.Length);
                    info.AddRange(desc);
                    info.AddRange(new[] { (byte)AppVersion.Major, (byte)AppVersion.Minor, (byte)AppVersion.Build, (byte)AppVersion.Revision });
                    var buildTime = Terminated(BuildTime);
                    info.Add((byte)buildTime.Length);
                    info.AddRange(buildTime);
                    info.Add((byte)Variant);
                    info.AddRange(new[] { (byte)HardwareVersion.Major, (byte)HardwareVersion.Minor });
                    info.AddRange(new[] { (byte)BootloaderVersion.Major, (byte)BootloaderVersion.Minor });
                    reply = info.ToArray();
                    return StatusOk;

                case 0x01:                  // restart
                case 0x02:                  // enter the bootloader
                    return StatusOk;

                case 0x10:                  // read a setting
                {
                    if (data.Length != 2) return StatusInvalidData;
                    ushort puc = BitConverter.ToUInt16(data, 0);
                    lock (_sync)
                    {
                        if (!_working.TryGetValue(puc, out var value)) return StatusInvalidData;
                        reply = data.Concat(BitConverter.GetBytes((ushort)value.Length)).Concat(value).ToArray();
                    }
                    return StatusOk;
                }

                case 0x11:                  // write a setting
                {
                    if (data.Length < 4) return StatusInvalidData;
                    ushort puc = BitConverter.ToUInt16(data, 0);
                    int length = BitConverter.ToUInt16(data, 2);
                    lock (_sync)
                    {
                        if (!_working.TryGetValue(puc, out var old) || length != data.Length - 4) return StatusInvalidData;
                        if (puc < FirstSetting) return StatusInvalidAccess;     // device information is read-only
                        if (old.Length != length) return StatusInvalidData;
                        _working[puc] = data.Skip(4).ToArray();
                    }
                    return StatusOk;
                }

                case 0x12:                  // reload the saved settings
                    lock (_sync)
                        foreach (var puc in _saved.Keys.ToList()) _working[puc] = _saved[puc];
                    return StatusOk;

                case 0x13:                  // save the working settings
                    lock (_sync)
                        foreach (var puc in _working.Keys.ToList()) _saved[puc] = _working[puc];
                    return StatusOk;

                case 0x20:                  // measurements
                    var meas = new List<byte>();
                    foreach (var id in data)
                    {
                        meas.Add(id);
                        if (id == 1) meas.AddRange(BitConverter.GetBytes((uint)Math.Round(Lambda * 100000000)));
                        else if (id == 2) meas.AddRange(BitConverter.GetBytes(ErrorCode));
                        else return StatusInvalidData;
                    }
                    reply = meas.ToArray();
                    return StatusOk;

                default:
                    return StatusNotSupported;
            }
        }

        #endregion

        #region Bootloader and legacy modes

        private static readonly byte[] Probe = Encoding.ASCII.GetBytes("#N#V#");
        private static readonly byte[] LegacyPingF1 = { 0xAA, 0xC8, 0xFF, 0x07, 0xAB, 0xCD, 0xEF };
        private static readonly byte[] LegacyEnterBootloader = { 0xAA, 0xC8, 0xFF, 0x07, 0xFE, 0xDC, 0xDC, 0xBA, 0xBA };

        private void FeedRaw(byte octet)
        {
            _raw.Add(octet);
            if (_raw.Count > 64) _raw.RemoveAt(0);

            if (Mode == DeviceMode.Bootloader && octet == '\n')
            {
                var line = _line.ToString().Trim();
                _line.Clear();
                if (line.StartsWith("$"))
                    _port.Write(Encoding.ASCII.GetBytes(Bootloader(line.Split(' ')) + "\n"));
            }
            else if (_line.Length < 4096 || octet == '$')
                (octet == '$' ? _line.Clear() : _line).Append((char)octet);  // a '$' starts a new request

            if (Mode == DeviceMode.Bootloader && EndsWith(Probe))
            {
                _raw.Clear();
                _line.Clear();
                _port.Write(Encoding.ASCII.GetBytes($"v{BootloaderVersion.Major}.{BootloaderVersion.Minor:D2}"));
            }
            else if (Mode == DeviceMode.Legacy && EndsWith(LegacyPingF1))
            {
                _raw.Clear();
                byte code = Variant == 1 ? (byte)0xCE : Variant == 2 ? (byte)0xCD : (byte)0xDD;
                _port.Write(new byte[] { 0xAA, 0xC8, 0xFF, 0x07, code, 0, 0, 0, 0, 0, 0, 0, 0x55,
                                         0xAA, 0xE8, 0xFF, 0xFF, 0xFF, 0x1F, code, 0, 0, 0, 0, 0, 0, 0, 0x55 });
            }
            else if (Mode == DeviceMode.Legacy && EndsWith(LegacyEnterBootloader))
            {
                _raw.Clear();
                _port.Write(LegacyEnterBootloader.Concat(new byte[] { 0, 0, 0, 0x55 }).ToArray());
                Mode = DeviceMode.Bootloader;
            }
        }

        private string Bootloader(string[] request)
        {
            try
            {
                switch (request[0])
                {
                    case "$I":
                        byte code = Variant == 1 ? (byte)0x0C : Variant == 2 ? (byte)0x0A : (byte)0x05;
                        return $"OK {0x11010500 | code:X8}";
                    case "$E":
                        _flash = new List<byte>();
                        return "OK";
                    case "$W":
                    {
                        if (_flash == null) return "ERR flash not erased";
                        int offset = int.Parse(request[1]);
                        var data = Convert.FromHexString(request[2]);
                        while (_flash.Count < offset + data.Length) _flash.Add(0xFF);
                        for (int i = 0; i < data.Length; i++) _flash[offset + i] = data[i];
                        return "OK";
                    }
                    case "$R":
                    {
                        int offset = int.Parse(request[1]), length = int.Parse(request[2]);
                        if (_flash == null || offset + length > _flash.Count) return "ERR out of the written image";
                        return "OK " + Convert.ToHexString(_flash.GetRange(offset, length).ToArray());
                    }
                    case "$G":
                        if (_flash != null && !RunImage(_flash.ToArray())) return "ERR no valid application in flash";
                        _frame.Clear();
                        Mode = DeviceMode.Application;
                        return "OK";
                    default:
                        return "ERR unknown request";
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                return "ERR malformed request";
            }
        }

        /// <summary>
        /// Takes the version and ids from the image's descriptor (magic 33 CC 55 AA, keys 3C 5A 5C 3A
        /// at +16, +20, +24); a new image brings the default settings back.
        /// </summary>
        private bool RunImage(byte[] image)
        {
            byte[] key = { 0x3C, 0x5A, 0x5C, 0x3A };
            for (int i = 0; i + 128 <= image.Length; i++)
            {
                if (!image.Skip(i).Take(4).SequenceEqual(new byte[] { 0x33, 0xCC, 0x55, 0xAA }) ||
                    !new[] { 16, 20, 24 }.All(k => image.Skip(i + k).Take(4).SequenceEqual(key)))
                    continue;
                string Text(int at, int max) => Encoding.UTF8.GetString(image, i + at, Array.IndexOf(image, (byte)0, i + at, max) is var end && end >= 0 ? end - i - at : max);
                AppVersion = new Version(image[i + 6], image[i + 7], image[i + 8], image[i + 9]);
                ProjectId = BitConverter.ToUInt16(image, i + 12);
                Variant = BitConverter.ToUInt16(image, i + 14);
                BuildTime = Text(32, 32);
                Description = Text(64, 64);
                ResetSettings();
                return true;
            }
            return false;
        }

        private bool EndsWith(byte[] pattern)
            => _raw.Count >= pattern.Length && _raw.Skip(_raw.Count - pattern.Length).SequenceEqual(pattern);

        #endregion
    }
}
