/*
 * Public SDK entry point: FeatureId and ErrorCode constants and a manager that starts the service,
 * creates and destroys devices keyed by peer Bluetooth MAC, routes commands and queries by feature
 * ID, toggles features and Bluetooth, and reports events.
 */
using System;
using System.Collections.Generic;
using Com.Evritra.Fox.Service;
using Com.Evritra.Fox.Common;

namespace Com.Evritra.Fox.Sdk
{
    /// <summary>
    /// Feature IDs are distinct powers of two: 1, 2 and 4.
    /// </summary>
    public static class FeatureId
    {
        public const int PLATFORM = 1;
        public const int HANDOFF = 2;
        public const int HOTSPOT = 4; 
    }

    /// <summary>
    /// SUCCESS is 0 and every other code is nonzero.
    /// </summary>
    public static class ErrorCode
    {
        public const int SUCCESS           = 0;   
        public const int DEVICE_NOT_EXIST  = 1;
        public const int DEVICE_NOT_CONNECTED = 2;
        public const int INVALID_PARAMETER = 3;
        public const int FEATURE_START_ERROR = 4;
        public const int DEVICE_DESTROYED = 5;
        public const int SERVICE_NOT_START = 6;
        public const int FEATURE_NOT_START = 7;
        public const int HOTSPOT_NOT_OPEN= 8;
        public const int WIFI_NOT_EXIST = 9;
        public const int WIFI_NOT_ENABLED = 10;
    }

    public interface FoxServiceManager
    {
        void addListener(FoxServiceListener listener);
        void removeListener(FoxServiceListener listener);
        void start();
        Boolean isStarted();
        void stop();
        FoxDevice createDevice(string btPeerMac);
        void destroyDevice(string btPeerMac);
        List<FoxDevice> getDevices();
        /// <summary>
        /// Command and query type numbers, listed in FoxType, repeat across features, so featureId
        /// selects what they mean.
        /// </summary>
        void postCommand(int featureId, int type, params object[] args);
        Object queryState(int featureId, int type);
        void enableFeature(int featureId, Boolean enable);
        Boolean isFeatureEnabled(int featureId);
        Boolean isBluetoothEnabled();
        void enableBluetooth(Boolean bEnable);
        string getLocalBtMac();

        event Action<int, int, object> FoxServiceEventHandler;
    }
}
