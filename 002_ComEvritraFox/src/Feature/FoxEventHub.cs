using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Listener;
using Com.Evritra.Fox.Service;
using Com.Evritra.Fox.Network;

namespace Com.Evritra.Fox.Feature
{
    interface FoxEventHub
    {
        /// <summary>
        /// postMessage results: the message was queued, or no link is mapped for that peer.
        /// </summary>
        const int NO_ERROR = Sdk.ErrorCode.SUCCESS;
        const int ERROR_DEVICE_NOT_CONNECT = Sdk.ErrorCode.DEVICE_NOT_CONNECTED;

        void fireLocalEvent(int featureId, int type, object parameter);
        /// <summary>
        /// Peers are addressed by their Bluetooth MAC string, the same key getDevice takes.
        /// </summary>
        int postMessage(string peerBtMac, int featureId, int type, byte[] content);
        FoxDeviceImpl getDevice(string btMac);    
    }
}
