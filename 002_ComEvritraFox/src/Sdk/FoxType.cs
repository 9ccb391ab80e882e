/*
 * Command (COMM) and query type codes grouped by feature prefix. Numbering restarts at 1 in each
 * group, so a code has meaning only alongside its feature ID.
 */
using Com.Evritra.Fox.Service;

namespace Com.Evritra.Fox.Sdk
{
    public static class FoxType
    {
        public const int PLATFORM_COMM_LOGLEVEL  = 1;

        public const int HOTSPOT_COMM_CONNECT  = 1;
        public const int HOTSPOT_COMM_DISCONNECT   = 2;
        public const int HOTSPOT_COMM_MOBILETHRESHOLD = 3;

        public const int HOTSPOT_QUERY_STATE = 1;
        public const int HOTSPOT_QUERY_WIFI_STATE = 2;
        public const int HOTSPOT_QUERY_DEVICE = 3;
        public const int HOTSPOT_QUERY_MOBILETHRESHOLD = 4;
    }
}
