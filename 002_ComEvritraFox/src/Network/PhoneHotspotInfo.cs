/*
 * A peer's hotspot report; HotspotFeature reads hotspotName, flow and the two int flags
 * isCellularOpen and isSupportHotspot.
 */
namespace Com.Evritra.Fox.Network
{
    public class PhoneHotspotInfo
    {
        public string hotspotName { set; get; }
        public int battery { set; get; }
        public string network { set; get; }
        public int semaphore { set; get; }
        public int flow { set; get; }
        public int isCellularOpen { set; get; }
        public int isSupportHotspot { set; get; }
    }
}
