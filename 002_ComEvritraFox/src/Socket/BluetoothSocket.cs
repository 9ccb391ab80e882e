/*
 * Builds an outgoing FoxSocket with no native handle. connect() opens the link to the stored MAC
 * under the service UUID and keeps the handle only on success, so the handle stays IntPtr.Zero
 * until connect() returns true.
 */
using System;
using Com.Evritra.Fox.Common;

namespace Com.Evritra.Fox.Socket
{
    /// <summary>
    /// The outgoing link: connects to the peer's Bluetooth server under a service UUID.
    /// </summary>
    internal class BluetoothSocket : FoxSocket
    {
        private static readonly string TAG = "BluetoothSocket";

        private readonly string _serviceGuid;

        public BluetoothSocket(string btMac, string serviceGuid) : base(IntPtr.Zero, btMac)
        {
            _serviceGuid = serviceGuid;
        }

        public bool connect()
        {
            IntPtr socket = IntPtr.Zero;
            int result = FoxToolInterop.Connect(ref socket, getAddress(), _serviceGuid);
            if (result != 0)
            {
                // On failure the error is logged at debug level only and _socket keeps its old
                // value.
                Logger.Instance.Debug(TAG, "connect", "connect to {0} failed, error = {1}", getAddress(), result);
                return false;
            }
            _socket = socket;
            return true;
        }
    }
}
