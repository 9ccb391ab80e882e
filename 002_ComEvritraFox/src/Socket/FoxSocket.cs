using System;
using System.Collections.Concurrent;
using System.Threading;
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Listener;

namespace Com.Evritra.Fox.Socket
{
    /// <summary>
    /// One Bluetooth link to a peer, keyed by the peer's MAC. A read thread hands each whole
    /// Message to the listener and a write thread sends the queued ones. When the peer drops the
    /// link the listener hears onClose; a local close() is not reported back.
    /// </summary>
    internal class FoxSocket
    {
        private static readonly string TAG = "FoxSocket";

        protected IntPtr _socket;

        private readonly string _address;

        private FoxSocketMsgListener _listener;

        private readonly BlockingCollection<Message> _sendQueue = new BlockingCollection<Message>();

        private volatile bool _receivedMsgFlag = false;

        private bool _closed = false;

        public FoxSocket(IntPtr socket, string btMac)
        {
            _socket = socket;
            _address = btMac;
        }

        public string getAddress()
        {
            return _address;
        }

        public void setMessageListener(FoxSocketMsgListener listener)
        {
            _listener = listener;
        }

        /// <summary>
        /// Set by every message received; the tick thread clears it and counts a link that stays
        /// unset for a whole pass as dead.
        /// </summary>
        public bool isReceivedMsgFlag()
        {
            return _receivedMsgFlag;
        }

        public void resetReceivedMsgFlag()
        {
            _receivedMsgFlag = false;
        }

        /// <summary>
        /// Queues the message for the write thread. After close() it is dropped.
        /// </summary>
        public void queueMessage(Message msg)
        {
            try
            {
                _sendQueue.Add(msg);
            }
            catch (InvalidOperationException)
            {
                Logger.Instance.Warn(TAG, "queueMessage", "socket closed, message dropped. btMac={0}", _address);
            }
        }

        public void startReadWriteThreads()
        {
            new Thread(readThreadProc) { IsBackground = true }.Start();
            new Thread(writeThreadProc) { IsBackground = true }.Start();
        }

        public void close()
        {
            shutdown();
        }

        /// <summary>
        /// Returns true only for the call that really closed the link.
        /// </summary>
        private bool shutdown()
        {
            lock (_sendQueue)
            {
                if (_closed)
                {
                    return false;
                }
                _closed = true;
            }
            Logger.Instance.Debug(TAG, "close", "btMac={0}", _address);
            _sendQueue.CompleteAdding();
            FoxToolInterop.CloseSocket(ref _socket);
            return true;
        }

        private void readThreadProc()
        {
            byte[] header = new byte[Message.HEADER_LENGTH];
            while (receive(header))
            {
                byte[] content = new byte[Message.ContentLength(header)];
                if (!receive(content))
                {
                    break;
                }
                _receivedMsgFlag = true;
                _listener.onMessage(this, Message.FromBytes(header, content));
            }

            if (shutdown())
            {
                Logger.Instance.Info(TAG, "readThreadProc", "link closed by peer. btMac={0}", _address);
                _listener.onClose(this);
            }
        }

        /// <summary>
        /// Fills the whole buffer; false when the link closes first.
        /// </summary>
        private bool receive(byte[] buffer)
        {
            int offset = 0;
            byte[] chunk = new byte[buffer.Length];
            while (offset < buffer.Length)
            {
                int read = FoxToolInterop.Recv(_socket, chunk, buffer.Length - offset);
                if (read <= 0)
                {
                    return false;
                }
                Buffer.BlockCopy(chunk, 0, buffer, offset, read);
                offset += read;
            }
            return true;
        }

        private void writeThreadProc()
        {
            foreach (Message msg in _sendQueue.GetConsumingEnumerable())
            {
                byte[] bytes = msg.ToBytes();
                if (FoxToolInterop.Send(_socket, bytes, bytes.Length) != bytes.Length)
                {
                    _listener.onSendMsgFailed(this, msg);
                }
            }
        }
    }
}
