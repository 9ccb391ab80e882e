using Com.Evritra.Fox.Sdk;

namespace Com.Evritra.Fox.Common
{
    /// <summary>
    /// Internal names of the codes the features use. Each one carries the value of its public twin
    /// in FoxEvent, FoxType, FeatureId, ErrorCode or Network.MessageType, because the features hand
    /// them straight to callers. Only the handoff control and type codes have no public twin.
    /// </summary>
    internal static class FoxCode
    {
        public static class Feature
        {
            public const int HANDOFF = FeatureId.HANDOFF;
            public const int HOTSPOT = FeatureId.HOTSPOT;
            public const int DEVICE_NOT_FOUND = ErrorCode.DEVICE_NOT_EXIST;
            public const int DEVICE_NOT_CONNECTED = ErrorCode.DEVICE_NOT_CONNECTED;
        }

        public static class Error
        {
            public const int INVALID_ARG = ErrorCode.INVALID_PARAMETER;
            public const int STATE_NOT_MATCH = ErrorCode.HOTSPOT_NOT_OPEN;
            public const int FUNCTION_SUSPENDED = ErrorCode.FEATURE_START_ERROR;
        }

        public static class State
        {
            public const int STATE_SDK_STOPPED = ErrorCode.FEATURE_NOT_START;
        }

        public static class HotspotError
        {
            public const int WIFI_DISABLE = ErrorCode.WIFI_NOT_ENABLED;
        }

        /// <summary>
        /// A state change is fired as its own event, so every state is a FoxEvent.HOTSPOT_EVENT_* value.
        /// </summary>
        public static class HotSpotStatus
        {
            public const int DISCONNECTING = FoxEvent.HOTSPOT_EVENT_DISCONNECTING;
            public const int DISCONNECTED = FoxEvent.HOTSPOT_EVENT_DISCONNECTED;
            public const int CONNECTED_WIFI = FoxEvent.HOTSPOT_EVENT_CONNECTED;
            public const int REQUESTING = FoxEvent.HOTSPOT_EVENT_REQUESTING;
            public const int SCANNING = FoxEvent.HOTSPOT_EVENT_SCANNING;
            public const int CONNECTING = FoxEvent.HOTSPOT_EVENT_CONNECTING;
            public const int CONNECT_FAIL = FoxEvent.HOTSPOT_EVENT_CONNECTFAILED;
            public const int REQUEST_FAIL = FoxEvent.HOTSPOT_EVENT_REQUEST_FAILURE;
        }

        public static class HotspotLocalEvent
        {
            public const int MOBILE_DATA_CHANGED = FoxEvent.HOTSPOT_EVENT_MOBILEDATA;
            public const int OPEN_HOTSPOT_CONNECTIONS = FoxEvent.HOTSPOT_EVENT_OPEN_ENCRYPT;
        }

        public static class HotspotUserAction
        {
            public const int CONNECT_HOTSPOT = FoxType.HOTSPOT_COMM_CONNECT;
            public const int DISCONNECT_HOTSPOT = FoxType.HOTSPOT_COMM_DISCONNECT;
            public const int SET_THRESHOLD = FoxType.HOTSPOT_COMM_MOBILETHRESHOLD;
        }

        public static class HotspotQuery
        {
            public const int HOTSPOT_STATE = FoxType.HOTSPOT_QUERY_STATE;
            public const int HOTSPOT_BT_MAC = FoxType.HOTSPOT_QUERY_DEVICE;
            public const int MOBILE_THRESHOLD = FoxType.HOTSPOT_QUERY_MOBILETHRESHOLD;
        }

        public static class HotspotMessage
        {
            public const int MSG_PUSH_HOTSPOT = (int)Network.MessageType.MSG_PUSH_HOTSPOT;
            public const int MSG_ASK_HOTSPOT = (int)Network.MessageType.MSG_ASK_HOTSPOT;
            public const int MSG_TEACH_HOTSPOT = (int)Network.MessageType.MSG_TEACH_HOTSPOT;
            public const int MSG_CLOSE_HOTSPOT = (int)Network.MessageType.MSG_CLOSE_HOTSPOT;
        }

        public static class HandoffMessage
        {
            public const int MSG_PUSH_HAND_OFF_URL = (int)Network.MessageType.MSG_PUSH_HAND_OFF_URL;
        }

        /// <summary>
        /// WebUrlInfo.cmd: the page is opened or the share is closed.
        /// </summary>
        public static class HandoffMessageControl
        {
            public const int HANDFOFF_OPEN = 1;
            public const int HANDFOFF_CLOSE = 2;
        }

        /// <summary>
        /// WebUrlInfo.type.
        /// </summary>
        public static class HandoffType
        {
            public const int URL = 1;
        }

        /// <summary>
        /// Device events raised by the handoff feature.
        /// </summary>
        public static class Handoff
        {
            public const int SHARE_URL = FoxEvent.DEVICE_EVENT_WEBURL;
            public const int CLOSE_SHARE_URL = FoxEvent.DEVICE_EVENT_WEBCLOSED;
        }
    }
}
