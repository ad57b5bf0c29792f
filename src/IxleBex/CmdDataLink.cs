/*
 * Frames byte payloads for a serial link and recovers them from the incoming byte stream. SendData
 * wraps a payload in a four-byte start pattern, a length byte and an inverted 16-bit byte-sum
 * checksum. It then adds one stuffing byte after any copy of the start pattern inside the frame.
 * Incoming bytes come through the port's DataReceived handler and pass one at a time through
 * ProcessOneRvOctet, which resynchronises on the pattern, drops stuffing bytes, checks length and
 * checksum, and raises EventPacketReceived with the payload. ExchangeRawData sidesteps the framing
 * for one raw write and read at another baud rate.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using GalaSoft.MvvmLight.Messaging;

namespace IxleBex
{
    /// <summary>
    /// Command datalink - collection of functions to transfer command data between command-center and commander
    /// </summary>
    public class CmdDataLink : IDisposable
    {
        // data frame
        //    +--------------+--------+--------+----------+-------------+
        //    | SYNC(4 byte) | RSV(1) | LEN(1) | CRC (2)  |  Payload    |     len<256
        //    +--------------+--------+--------+----------+-------------+
        private const int _MAX_FRAME_LEN = 256;     // single packet size
        private const byte _SOF_BYTE_0 = 0xAA;      // start-of-frame byte #0
        private const byte _SOF_BYTE_1 = 0x33;
        private const byte _SOF_BYTE_2 = 0x55;
        private const byte _SOF_BYTE_3 = 0xCC;
        /// <summary>
        /// When the start pattern appears inside a frame, the sender puts this byte right after it
        /// so the receiver can tell data from a real frame start.
        /// </summary>
        private const byte _STUFF_BYTE = 0xFF;

        private readonly Stopwatch _comTxStopwatch = new Stopwatch();        // Rapid COM Tx protector
        /// <summary>
        /// Holds the frame being assembled, at twice the maximum frame size to leave room for
        /// stuffing bytes and leading noise; when it fills, ProcessOneRvOctet keeps only its last
        /// four bytes.
        /// </summary>
        private readonly byte[] _rvBuf = new byte[_MAX_FRAME_LEN * 2];       // RV buffer
        private SerialPort _comPort;

        /// <summary>
        /// Number of valid bytes in _rvBuf, and the index where the next accepted byte goes.
        /// </summary>
        private int _rvBufPos;
        private bool _stuffByteReceived;        // true if previous byte is stuff byte (0xFF)
        /// <summary>
        /// Static, so choosing the opt-out answer silences the busy-port warning for every instance
        /// for the rest of the process; later busy-port failures are then logged as errors instead.
        /// </summary>
        private static bool _notifyOnPortFailure = true;

        // Event emitted when packet is received from Commander    
        public delegate void EventPacketReceivedHandler(byte[] packet);
        /// <summary>
        /// Raised from ProcessOneRvOctet, on the thread that runs the port's DataReceived handler,
        /// with only the payload (the 8 header bytes removed).
        /// </summary>
        public event EventPacketReceivedHandler EventPacketReceived;
        private void OnPacketReceived(byte[] packet)
        {
            EventPacketReceived?.Invoke(packet);
        }
        
        public SerialPortInfo Port { get; private set; }
        /// <summary>
        /// Counts resynchronisations, including the first one after noise that came before any
        /// frame; Open resets it to zero.
        /// </summary>
        public int RvErrCounter { get; set; }

        public enum FrameType
        {
            FRAME_TYPE_COMMANDER,
        };

        public CmdDataLink(SerialPortInfo serialPort)
        {
            Port = serialPort;
            _comPort = new SerialPort
            {
                PortName = serialPort.ComPortName,
                BaudRate = 9600,
                DataBits = 8,
                Parity = Parity.None,
                StopBits = StopBits.One,
                Handshake = Handshake.None,
                WriteTimeout = 500
            };
            // Removing first keeps the handler subscribed only once; ExchangeRawData uses the same
            // pair to pause and resume frame parsing.
            _comPort.DataReceived -= ComDataRxHandler;
            _comPort.DataReceived += ComDataRxHandler;
        }

        /// <summary>
        /// Open com port
        /// </summary>
        public void Open()
        {
            if (_comPort.IsOpen)
                return;

            try
            {
                // try opening com port
                _comPort.Open();
                // Restarting here makes a SendData within 10 ms of opening wait as well.
                _comTxStopwatch.Restart();
                RvErrCounter = 0;
            }
            catch (Exception e)
            {
                // Only an UnauthorizedAccessException, which SerialPort throws when another
                // process holds the port, brings up the user warning, and only while
                // _notifyOnPortFailure is set. Every other failure, and a busy port after the
                // warning was switched off, is logged as an error. Open never rethrows, so callers
                // check IsOpen.
                if (e is UnauthorizedAccessException && _notifyOnPortFailure)
                {
                    // Port is busy
                    Logger.Warn($"Failed to open serial port {Port.ComPortName}", true);
                    Messenger.Default.Send(new Utils.Message
                    {
                        MsgType = Utils.Message.Type.QueryWarning,
                        Brief = "Error opening COM port",
                        Detail = $"Failed to access ZALRONIX device at port {Port.ComPortName}. " +
                                 "Please ensure that there is no other software using the port.",
                        QueryOptions = new[] { "Got it", "Don't show this message" },
                        Callback = (option) =>
                        {
                            // Choosing QueryOption2 clears the static flag for all links.
                            if (option == Utils.Message.Result.QueryOption2)
                            {
                                _notifyOnPortFailure = false;
                            }
                        }
                    });
                }
                else
                {
                    Logger.Error(e, $"Failed to open serial port {Port.ComPortName}", true);
                }
            }
        }

        public bool IsOpen()
        {
            // Null-conditional because Dispose sets _comPort to null.
            return _comPort?.IsOpen ?? false;
        }

        /// <summary>
        /// Close com port
        /// </summary>
        public void Close()
        {
            // Errors from closing are swallowed so Dispose always goes on to dispose the port.
            try
            {
                if (_comPort.IsOpen)
                {
                    _comPort.Close();
                }
            }
            catch
            {
                // ignored
            }
        }

        public void Dispose()
        {
            Close();
            _comPort?.Dispose();
            // The link cannot be reopened after this; IsOpen then reports false.
            _comPort = null;
        }

        /// <summary>
        /// Transmit data to remote device
        /// </summary>
        /// <param name="payload">Data to transmit</param>
        public void SendData(byte[] payload)
        {
            // Returns silently on a closed port, a null payload, or a payload of 248 bytes or
            // more, because payload plus 8 header bytes must stay below 256 to fit the one-byte
            // length field. Example: 247 bytes gives 255 and is sent; 248 gives 256 and is
            // dropped.
            if (!_comPort.IsOpen || payload == null || (payload.Length + 8 >= _MAX_FRAME_LEN))
                return;

            // Delay if Tx rapidly
            if (_comTxStopwatch.ElapsedMilliseconds < 10)
            {
                // A send less than 10 ms after the previous one sleeps a full 10 ms, not just the
                // remainder, so sends are at least 10 ms apart.
                Thread.Sleep(10);
            }
            _comTxStopwatch.Restart();

            // Stuffing adds at most one byte per four frame bytes, so even a 255-byte frame stays
            // well below 512.
            byte[] frame = new byte[_MAX_FRAME_LEN * 2];   // room for the stuffing bytes
            int framePos = 0;

            // add sync
            frame[framePos++] = _SOF_BYTE_0;
            frame[framePos++] = _SOF_BYTE_1;
            frame[framePos++] = _SOF_BYTE_2;
            frame[framePos++] = _SOF_BYTE_3;

            // add frame length
            frame[framePos++] = 0x0;
            // Byte 5 is the total unstuffed frame length with the header included;
            // ProcessOneRvOctet compares it with its byte count to find the end of the frame.
            frame[framePos++] = (byte)(payload.Length + 8);     // headers length is 8 bytes
            // Bytes 6 and 7 stay zero while the checksum is computed over the whole unstuffed
            // frame; the receiver zeroes them the same way before it checks.
            frame[framePos++] = 0x0;
            frame[framePos++] = 0x0;

            // add payload
            payload.CopyTo(frame, framePos);
            framePos += payload.Length;

            // checksum
            Endianess.PutUInt16(frame, 6, CalChecksum(frame, framePos));

            // byte-stuffing: insert 0xFF after 0xAA3355CC
            for (int i = 4; i <= framePos - 4; ++i)     // header and ending tolerant
            {
                // The scan starts at index 4 so the real header pattern is not stuffed, and it
                // stops where four bytes still fit before framePos. The checksum was already
                // computed, so stuffing bytes are not part of it.
                if (frame[i] == _SOF_BYTE_0 && frame[i + 1] == _SOF_BYTE_1 && frame[i + 2] == _SOF_BYTE_2 && frame[i + 3] == _SOF_BYTE_3)
                {
                    // insert stuffing byte
                    for (int j = framePos - 1; j >= (i + 4); --j)
                    {
                        // Example: a pattern at i=10 in a 20-byte frame moves bytes 14..19 to
                        // 15..20 and puts the stuffing byte at 14. framePos becomes 21, and the
                        // scan resumes at 15.
                        frame[j + 1] = frame[j];
                    }
                    frame[i + 4] = _STUFF_BYTE;
                    framePos += 1;
                    i = i + 4;      // the loop moves on to the byte after the stuffing byte
                }
            }

            // Write can throw on a port failure or when the 500 ms WriteTimeout runs out; nothing
            // catches it here, so CmdTransport turns it into ErrorSendFailed.
            _comPort.Write(frame, 0, framePos);
        }

        /// <summary>
        /// Switches to the given baud rate, writes txData, sleeps for delay ms, then returns every
        /// byte that has arrived, or null if none arrived, the port is closed or txData is null.
        /// The frame handler is unhooked meanwhile so ProcessOneRvOctet does not consume the reply.
        /// </summary>
        public byte[] ExchangeRawData(byte[] txData, int delay, int baud)
        {
            if (!_comPort.IsOpen || txData == null)
                return null;

            int oldBaud = _comPort.BaudRate;
            _comPort.BaudRate = baud;

            // Delay if Tx rapidly
            if (_comTxStopwatch.ElapsedMilliseconds < 10)
            {
                Thread.Sleep(10);
            }
            _comTxStopwatch.Restart();

            // Exchange data
            byte[] rxData = null;
            try
            {
                _comPort.DataReceived -= ComDataRxHandler;
                // Drops bytes received before the write so that only the reply is read back.
                _comPort.DiscardInBuffer();
                _comPort.Write(txData, 0, txData.Length);
                // The reply length is not known, so whatever has arrived after delay ms is taken
                // as the whole answer.
                Thread.Sleep(delay); // wait for response

                int bytesToRead = _comPort.BytesToRead;
                if (bytesToRead > 0)
                {
                    rxData = new byte[bytesToRead];
                    _comPort.Read(rxData, 0, bytesToRead);
                }
            }
            catch
            {
                // ignored
            }

            // Reached both on success and after a swallowed exception, so the link always returns
            // to its normal baud rate and framing.
            _comPort.BaudRate = oldBaud;
            _comPort.DataReceived += ComDataRxHandler;
            return rxData;
        }

        /// <summary>
        /// Indication of new packet being received
        /// </summary>
        void ComDataRxHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // SerialPort raises DataReceived on a secondary thread. All available bytes are
                // drained at once and fed to the parser one by one. Exceptions, including ones
                // thrown by EventPacketReceived subscribers, are swallowed here, which also drops
                // the rest of that chunk.
                int rxByteCount = _comPort.BytesToRead;
                if (rxByteCount <= 0)
                    return;

                byte[] rxData = new byte[rxByteCount];
                _comPort.Read(rxData, 0, rxByteCount);
                foreach (byte octet in rxData)
                {
                    ProcessOneRvOctet(octet);
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Keeps its state across calls in _rvBuf, _rvBufPos and _stuffByteReceived without
        /// locking, so calls must not overlap.
        /// </summary>
        private void ProcessOneRvOctet(byte octet)
        {
            // ensure buffer has space for new data
            if (_rvBufPos >= _rvBuf.Length)
            {
                // keep last 4 bytes and clear the rest buffer
                _rvBuf[0] = _rvBuf[_rvBuf.Length - 4];
                _rvBuf[1] = _rvBuf[_rvBuf.Length - 3];
                _rvBuf[2] = _rvBuf[_rvBuf.Length - 2];
                _rvBuf[3] = _rvBuf[_rvBuf.Length - 1];
                // If the four kept bytes are the start pattern, they already sit where a frame
                // header belongs, so the following bytes build the frame in place.
                _rvBufPos = 4;
            }

            // detect frame start for re-sync
            if (_rvBufPos > 4 && _rvBuf[_rvBufPos - 4] == _SOF_BYTE_0 && _rvBuf[_rvBufPos - 3] == _SOF_BYTE_1 && _rvBuf[_rvBufPos - 2] == _SOF_BYTE_2 && _rvBuf[_rvBufPos - 1] == _SOF_BYTE_3 && !_stuffByteReceived)
            {
                // The last four buffered bytes form the start pattern. A following stuffing byte
                // marks them as payload: it is dropped, and the flag stops the next byte from
                // seeing the pattern again. Any other byte means a new frame began, so the buffer
                // restarts with the pattern and this byte, and the abandoned partial frame counts
                // as an error. The check needs more than 4 bytes buffered, so a pattern already at
                // positions 0..3 is treated as the header.
                if (octet == _STUFF_BYTE)   // this is stuffing data
                {
                    _stuffByteReceived = true;
                    return;
                }

                _rvBuf[0] = _SOF_BYTE_0;
                _rvBuf[1] = _SOF_BYTE_1;
                _rvBuf[2] = _SOF_BYTE_2;
                _rvBuf[3] = _SOF_BYTE_3;
                _rvBuf[4] = octet;
                _rvBufPos = 5;
                RvErrCounter++;
                return;
            }

            // accept octet
            _rvBuf[_rvBufPos] = octet;
            _rvBufPos++;
            _stuffByteReceived = false;     // clear stuffing-byte flag

            // check frame-length field if at least 8 bytes received
            if (_rvBufPos > 8)
            {
                // Checked only from the 9th byte on, so a frame needs at least one payload byte to
                // complete. Dropped stuffing bytes keep _rvBufPos counting unstuffed bytes,
                // matching the length the sender wrote.
                int frameLen = _rvBuf[5];
                // check frame length
                if (frameLen == _rvBufPos)
                {
                    // check checksum
                    ushort expectedChecksum = Endianess.GetUInt16(_rvBuf, 6);
                    // The sender computed the checksum with this field at zero, so it is zeroed
                    // before recomputing. Example: a frame whose bytes sum to 0x0208 carries
                    // 0xFDF7.
                    _rvBuf[6] = 0x0; // put zero in checksum field
                    _rvBuf[7] = 0x0;

                    // On a mismatch nothing is reset, and bytes keep being appended until a start
                    // pattern restarts the buffer or the buffer fills.
                    if (CalChecksum(_rvBuf, frameLen) == expectedChecksum)
                    {
                        // received one packet complete
                        byte[] rxPacket = new byte[frameLen - 8];
                        Array.Copy(_rvBuf, 8, rxPacket, 0, rxPacket.Length);

                        // Reset before the event is raised, so the next byte starts a fresh frame
                        // even if a subscriber throws.
                        _rvBufPos = 0; // reset pointer
                        OnPacketReceived(rxPacket);
                    }
                }
            }
        }

        /// <summary>
        /// Calculate checksum
        /// </summary>
        /// <param name="data">Data payload</param>
        /// <param name="len">Length</param>
        private ushort CalChecksum(byte[] data, int len)
        {
            // Adds the first len bytes (capped at the array length) into a 16-bit sum that wraps
            // on overflow, then inverts every bit. Example: bytes 0x01 and 0x02 sum to 0x0003,
            // giving 0xFFFC.
            ushort checksum = 0;
            for (int i = 0; i < data.Length && i < len; i++)
            {
                checksum += data[i];
            }
            checksum = (ushort)~checksum;
            return checksum;
        }
    }
}
