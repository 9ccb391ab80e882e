/*
 * Peer's hotspot reply: ssid and pwd to join, cmd 0 meaning opened.
 */
namespace Com.Evritra.Fox.Network
{ 
    public class WlanInfo
    {
        public string ssid { set; get; }
        public string pwd { set; get; }
        public int cmd { set; get; }
        public int flow { set; get; }
    }
}
