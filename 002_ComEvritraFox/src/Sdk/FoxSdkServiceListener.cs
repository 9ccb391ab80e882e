/*
 * Listener interfaces for device and service callbacks, plus FoxEvent, the integer event codes
 * grouped by HOTSPOT_, DEVICE_ and PLATFORM_ prefixes.
 */
using System;
using Com.Evritra.Fox.Service;

namespace Com.Evritra.Fox.Sdk
{
    public interface FoxDeviceListener
    {
        void onStateChanged(FoxDevice sender, int connected);
        void onMessage(FoxDevice sender, int type, Byte[] msg);
        void onDeviceEvent(FoxDevice sender, int eventType, Object parameter);
    }

    public interface FoxServiceListener
    {
        void onFoxServiceEvent(int featureId, int eventType,object parameter);
    }

    /// <summary>
    /// Codes are unique only within a prefix group: 1 is HOTSPOT_EVENT_DISCONNECTED,
    /// DEVICE_EVENT_WEBURL and PLATFORM_DEVICE_CREATED alike, so a code must be read together with
    /// the callback or feature that raised it.
    /// </summary>
    public static class FoxEvent
    {
        public const int HOTSPOT_EVENT_DISCONNECTING = 0;
        public const int HOTSPOT_EVENT_DISCONNECTED = 1;
        public const int HOTSPOT_EVENT_CONNECTED = 2;
        public const int HOTSPOT_EVENT_REQUESTING = 3;
        public const int HOTSPOT_EVENT_SCANNING = 4;
        public const int HOTSPOT_EVENT_CONNECTING = 5;
        public const int HOTSPOT_EVENT_CONNECTFAILED = 6;
        public const int HOTSPOT_EVENT_MOBILEDATA = 7;
        public const int HOTSPOT_EVENT_REQUEST_FAILURE = 8;
        public const int HOTSPOT_EVENT_INFO = 9;
        /// <summary>
        /// Hotspot codes skip 10 and 11.
        /// </summary>
        public const int HOTSPOT_EVENT_OPEN_ENCRYPT = 12;

        public const int DEVICE_EVENT_WEBURL = 1;
        public const int DEVICE_EVENT_WEBCLOSED = 2;
        public const int DEVICE_SUPPORT_HOTSPOT = 3;
        public const int DEVICE_CELLULAR_OPEN = 4;

        public const int PLATFORM_DEVICE_CREATED = 1;
        public const int PLATFORM_DEVICE_DESTROYED = 2;
        public const int PLATFORM_FEATURE_STARTFAILED = 3;
        public const int PLATFORM_BLUETOOTH_STATUS = 4;
    }
}
