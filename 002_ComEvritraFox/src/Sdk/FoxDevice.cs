/*
 * Public view of a peer device: its MAC, hotspot and cellular state, connection state and a way to
 * post typed messages. Updates reach callers through added FoxDeviceListener objects or through
 * the three events.
 */
using System;
using Com.Evritra.Fox.Service;

namespace Com.Evritra.Fox.Sdk
{
    public interface FoxDevice
    {
        /// <summary>
        /// The state codes onStateChanged carries; any nonzero value counts as connected.
        /// </summary>
        const int STATUS_DISCONNECTED = 0;
        const int STATUS_CONNECTED = 1;

        String getMacAddress();
        Boolean isSupportHotspot();
        Boolean isCellularOpen();
        String getHotspotName();
        Boolean isConnected();

        void addListener(FoxDeviceListener listener);
        void removeListener(FoxDeviceListener listener);
        int postMessage(int type, Byte[] message);

        /// <summary>
        /// The events mirror FoxDeviceListener's callbacks, with the sender first.
        /// </summary>
        event Action<FoxDevice, int> StateChangedHandler;
        event Action<FoxDevice, int, Byte[]> MessageHandler;
        event Action<FoxDevice, int, object> DeviceEventHandler;
    }
}
