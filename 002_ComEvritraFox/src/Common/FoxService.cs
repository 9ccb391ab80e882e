using Com.Evritra.Fox.Sdk;

namespace Com.Evritra.Fox.Common
{
    /// <summary>
    /// The service's own feature id and command, the PLATFORM twins of FeatureId and FoxType.
    /// </summary>
    internal static class FoxService
    {
        public const int FEATURE_FOXSERVICE = FeatureId.PLATFORM;
        public const int TYPE_SETTINGS_CHANGE = FoxType.PLATFORM_COMM_LOGLEVEL;
    }

    /// <summary>
    /// Codes the manager throws; each is an ErrorCode value.
    /// </summary>
    internal static class FoxError
    {
        public const int ERROR_DEVICE_NOT_EXIST = ErrorCode.DEVICE_NOT_EXIST;
        public const int ERROR_INVALID_PARAMETER = ErrorCode.INVALID_PARAMETER;
        public const int ERROR_NOT_START_YET = ErrorCode.SERVICE_NOT_START;
        public const int ERROR_FEATURE_NOT_EXIST = ErrorCode.FEATURE_NOT_START;
    }

    /// <summary>
    /// Events the manager fires under FEATURE_FOXSERVICE; each is a FoxEvent.PLATFORM_* value.
    /// </summary>
    internal static class CommonEvent
    {
        public const int NOTIFY_NEW_DEVICE_AVAILABLE = FoxEvent.PLATFORM_DEVICE_CREATED;
        public const int NOTIFY_DEVICE_LOST = FoxEvent.PLATFORM_DEVICE_DESTROYED;
        public const int NOTIFY_SERVICE_START_FAIL = FoxEvent.PLATFORM_FEATURE_STARTFAILED;
        public const int NOTIFY_BLUETOOTH_STATUS = FoxEvent.PLATFORM_BLUETOOTH_STATUS;
    }
}
