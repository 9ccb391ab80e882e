using System;

namespace Shareit.Foundation.Network
{
    /// <summary>
    /// Where the hosted-network service is found, and the events that start and stop it.
    /// </summary>
    public static class HotspotConsts
    {
        public const string HOTSPOT_SERVICE_NAME = "HostedNetworkService";
        public const string HOTSPOT_SERVICE_URI = "net.pipe://localhost/HostedNetworkService";

        /// <summary>
        /// Event providers whose events trigger the service's start and stop. Fields, since the
        /// event calls take them by ref.
        /// </summary>
        public static Guid ServiceStartGuid = new Guid("c23bfe36-4191-4f63-a3b5-c2d27e3d01ed");
        public static Guid ServiceStopGuid = new Guid("ebd5da1b-55d9-4435-b2f2-3e10bd20081e");
    }
}
