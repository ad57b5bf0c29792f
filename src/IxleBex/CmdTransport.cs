/*
 * Puts a two-byte header (exchange ID, exchange type) in front of CmdDataLink payloads so that a
 * caller can send a request and block until the matching response arrives. SendRequestMsg holds
 * _exchangeSync, sends the packet up to three times and waits on _responseSignal.
 * PacketReceivedHandler sets that signal from the data link's receive thread when a RESPONSE
 * carries the current request ID. Posts are sent once without waiting, and NOTIFICATION packets
 * are passed on through EventNotificationReceived. Close wakes a waiting request and makes later
 * requests fail as cancelled until Open is called.
 */
using System;
using System.Threading;

namespace IxleBex
{
    /// <summary>
    /// Command transport - wrapper of command data link. This class adds context management to data link to support
    /// synchronous exchange between commander and command-center, so it provide "exchange" mode of data transfer
    /// </summary>
    internal class CmdTransport : IDisposable
    {
        public delegate void NotificationReceivedHandler(byte[] message);
        /// <summary>
        /// Raised on the data link's receive thread with the payload after the two header bytes.
        /// </summary>
        public event NotificationReceivedHandler EventNotificationReceived;
        protected virtual void OnEventNotificationReceived(byte[] message)
        {
            EventNotificationReceived?.Invoke(message);
        }

        /// <summary>
        /// Auto-reset, so one Set releases one wait; the Reset before each request clears a Set
        /// left over from Close.
        /// </summary>
        private readonly EventWaitHandle _responseSignal = new EventWaitHandle(false, EventResetMode.AutoReset);
        private readonly object _exchangeSync = new object();
        private readonly CmdDataLink _dataLink;

        /// <summary>
        /// Requests and posts count separately; byte arithmetic wraps 0xFF to 0x00, so IDs cycle
        /// through 256 values.
        /// </summary>
        private byte _requestEID;
        private byte _postEID;
        private byte[] _responseMsg;
        /// <summary>
        /// Set by Close and cleared by Open; it starts false, so requests work without calling
        /// Open.
        /// </summary>
        private bool _cancelled;

        // retry times when send request to commander
        private const int _NUM_REQUEST_RETRIES = 3;
        // Msg header len = sizeof(Exchange_ID) + sizeof(Exchange_Type)
        private const int _MSG_HEADER_LEN = 2;

        public CmdTransport(CmdDataLink uartDataLink)
        {
            _dataLink = uartDataLink;
            _dataLink.EventPacketReceived -= PacketReceivedHandler;    // avoid duplicated EventPacketReceivedHandler
            _dataLink.EventPacketReceived += PacketReceivedHandler;

            _requestEID = 0xff; // request ID starts at 0xFF+1 = 0x0
            _postEID = 0xff; // post ID starts at 0xFF+1 = 0x0
        }

        /// <summary>
        /// Open command data link and enable data transmit
        /// </summary>
        public void Open()
        {
            _cancelled = false;
            _responseSignal.Reset();
        }

        /// <summary>
        /// Close command data link
        /// </summary>
        public void Close()
        {
            _cancelled = true;
            _responseSignal.Set();
        }

        /// <summary>
        /// Send a synchronous request to Commander and wait for response
        /// </summary>
        /// <param name="request">Request message payload</param>
        /// <param name="timeout">Timeout in milliseconds</param>
        /// <param name="response">Response message payload</param>
        public CmdTransStatus SendRequestMsg(byte[] request, int timeout, out byte[] response)
        {
            response = null;
            // Only one request can be outstanding, because _requestEID, _responseMsg and the
            // signal describe a single exchange.
            lock (_exchangeSync)
            {
                if (_cancelled) return CmdTransStatus.ErrorReceiveCancelled;

                // All retries reuse this ID, so a slow reply to an earlier attempt still completes
                // the request.
                _requestEID++;
                byte[] txPacket = ConstructTxPacket(request, ExchangeType.REQUEST);
                _cancelled = false;
                response = null;
                _responseMsg = null;
                _responseSignal.Reset(); // ensure signal is cleared before Tx

                // Retransmit in 3 times
                for (uint i = 0; i < _NUM_REQUEST_RETRIES && !_cancelled; i++)
                {
                    // transmit
                    try
                    {
                        // SendData returns silently when the port is closed or the payload is too
                        // large, so those cases end as a timeout rather than ErrorSendFailed.
                        _dataLink.SendData(txPacket);
                    }
                    catch
                    {
                        return CmdTransStatus.ErrorSendFailed;
                    }

                    // wait for response
                    if (_responseSignal.WaitOne(timeout) && _responseMsg != null)
                    {
                        // A wake-up from Close leaves _responseMsg null, so the loop ends on
                        // _cancelled instead of returning Ok. With no reply the call blocks for up
                        // to three timeouts, e.g. 3 s for 1000 ms.
                        response = _responseMsg;
                        return CmdTransStatus.Ok;
                    }
                }
            }
            // Read outside the lock: a Close during the last wait reports cancellation; otherwise
            // all three attempts timed out.
            return _cancelled ? CmdTransStatus.ErrorReceiveCancelled : CmdTransStatus.ErrorReceiveTimeout;
        }

        /// <summary>
        /// Send a post message. given message might be put into the front or end of command queue in Commander
        /// </summary>
        /// <param name="post">Post message payload</param>
        public CmdTransStatus SendPostMsg(byte[] post)
        {
            // Posts take no lock and wait for no reply, and their ID advances even when the send
            // fails.
            _postEID++;
            byte[] txPacket = ConstructTxPacket(post, ExchangeType.POST);
            try
            {
                _dataLink.SendData(txPacket);
            }
            catch
            {
                return CmdTransStatus.ErrorSendFailed;
            }

            return CmdTransStatus.Ok;
        }

        private void PacketReceivedHandler(byte[] packet)
        {
            // Runs on the data link's receive thread; a packet must carry both header bytes for
            // GetPacketInfo to index it.
            PacketInfo pkt = GetPacketInfo(packet); //  get packet info
            if (pkt == null) return;

            // check if this is notification
            if (pkt.type == ExchangeType.NOTIFICATION)
            {
                OnEventNotificationReceived(pkt.payload);
                return;
            }

            // otherwise check if this is response and matching current request
            if (pkt.type == ExchangeType.RESPONSE && pkt.exchangeID == _requestEID && _responseMsg == null)
            {
                // Only the first RESPONSE with the current request ID is kept; replies to earlier
                // requests, and incoming REQUEST or POST packets, are ignored.
                _responseMsg = pkt.payload;
                _responseSignal.Set();
            }
        }

        /// <summary>
        /// Construct a packet to transfer to data link
        /// </summary>
        /// <param name="payload">Payload of packet</param>
        /// <param name="exchangeType">Exchange type</param>
        private byte[] ConstructTxPacket(byte[] payload, ExchangeType exchangeType)
        {
            // Layout: byte 0 is the exchange ID, byte 1 the exchange type, then the payload.
            byte[] packet = new byte[payload.Length + _MSG_HEADER_LEN];

            // Add Exchange ID (transaction ID)
            int packetPos = 0;
            // Uses the counter the caller has just incremented, so the caller must increment it
            // first.
            packet[packetPos] = exchangeType == ExchangeType.REQUEST ? _requestEID : _postEID;
            packetPos++;

            // Add Exchange type
            packet[packetPos] = (byte)exchangeType;
            packetPos++;

            // Add payload
            payload.CopyTo(packet, packetPos);
            return packet;
        }

        private PacketInfo GetPacketInfo(byte[] packet)
        {
            PacketInfo pkt = new PacketInfo();

            pkt.exchangeID = packet[0];
            pkt.length = packet.Length;
            // Any byte casts to ExchangeType, so an unknown value passes through and matches no
            // branch in PacketReceivedHandler.
            pkt.type = (ExchangeType)packet[1];
            pkt.payload = new byte[packet.Length - _MSG_HEADER_LEN];
            Array.Copy(packet, _MSG_HEADER_LEN, pkt.payload, 0, pkt.payload.Length);

            return pkt;
        }

        public void Dispose()
        {
            try
            {
                _dataLink.EventPacketReceived -= PacketReceivedHandler;
                // Taking the lock waits for a running SendRequestMsg to finish before the signal
                // is disposed; the data link is not disposed here.
                lock (_exchangeSync)
                {
                    _responseSignal.Dispose();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Packet structure
        /// </summary>
        private class PacketInfo
        {
            public byte exchangeID; // transaction ID to match response based on request
            public int length;
            public ExchangeType type;   // see ExchangeType enum
            public byte[] payload;
        }

        /// <summary>
        /// Exchange type indicates usage of packet
        /// </summary>
        private enum ExchangeType
        {
            /// <summary>
            /// Values 0 to 3 are sent as the type byte, so the order of the members is part of the
            /// packet format.
            /// </summary>
            REQUEST,
            RESPONSE,
            POST,
            NOTIFICATION
        }
    }
}
