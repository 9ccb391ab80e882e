namespace Com.Evritra.Fox.Network
{
    /// <summary>
    /// Handoff message body. Property names form the JSON fields.
    /// </summary>
    public class WebUrlInfo
    {
        //just json method should private
        public int type { set; get; }
        //just json method should private
        public int cmd { set; get; }
        //just json method should private
        public string url { set; get; }
        //just json method should private
        public string name { set; get; }
    }
}
