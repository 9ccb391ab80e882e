/*
 * Opens a Bluetooth listening socket under the service UUID through FoxToolInterop and runs a
 * background thread that wraps each accepted link in a FoxSocket keyed by the peer's MAC and
 * passes it to the listener. setNewSocketListener must come before startlisten, because the accept
 * thread uses the listener for every link. The thread stops when Accept returns non-zero or when
 * it finds _closed set at the top of its loop.
 */
using System;
using System.Threading;
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Listener;

namespace Com.Evritra.Fox.Socket
{
    /// <summary>
    /// Listens under a service UUID and hands every accepted link, keyed by the peer's MAC, to the
    /// FoxSocketListener.
    /// </summary>
    internal class BluetoothServer
    {
        private static readonly string TAG = "BluetoothServer";

        private readonly string _serviceGuid;

        /// <summary>
        /// The native server handle; it is passed by ref so that Listen can fill it and CloseServer
        /// can change it.
        /// </summary>
        private IntPtr _server = IntPtr.Zero;

        private FoxSocketListener _listener;

        /// <summary>
        /// Volatile because close() sets it on the caller's thread while the accept thread reads
        /// it.
        /// </summary>
        private volatile bool _closed = false;

        public BluetoothServer(string serviceGuid)
        {
            _serviceGuid = serviceGuid;
        }

        public void setNewSocketListener(FoxSocketListener listener)
        {
            _listener = listener;
        }

        public void startlisten()
        {
            FoxToolInterop.Initialize();
            // A non-zero result is an error: it is logged, no accept thread starts, and the caller
            // is not told.
            int result = FoxToolInterop.Listen(ref _server, _serviceGuid);
            if (result != 0)
            {
                Logger.Instance.Error(TAG, "startlisten", "listen failed, error = {0}", result);
                return;
            }
            // A background thread, so a blocked Accept does not keep the process alive.
            new Thread(acceptThreadProc) { IsBackground = true }.Start();
        }

        public void close()
        {
            _closed = true;
            FoxToolInterop.CloseServer(ref _server);
        }

        private void acceptThreadProc()
        {
            while (!_closed)
            {
                IntPtr socket = IntPtr.Zero;
                int result = FoxToolInterop.Accept(_server, ref socket);
                if (result != 0)
                {
                    Logger.Instance.Info(TAG, "acceptThreadProc", "accept ended, error = {0}", result);
                    return;
                }
                // The peer's MAC is read from the accepted handle itself.
                _listener.onNewSocket(new FoxSocket(socket, Utility.GetPeerDeviceMac(socket)));
            }
        }
    }
}
