// Stand-in for the ManagedWiFi library (Windows' native Wi-Fi API): the notification and network
// data that its callers read. See WlanClient.cs.
namespace ManagedWiFi.Wlan
{
    public enum WlanNotificationSource
    {
        Acm = 0x08
    }

    /// <summary>
    /// Only some of the library's ACM codes are defined, with the native API's values.
    /// </summary>
    public enum WlanNotificationCodeAcm
    {
        ScanComplete = 7,
        ScanFail = 8,
        ConnectionComplete = 10,
        ConnectionAttemptFail = 11,
        InterfaceRemoval = 14,
        Disconnected = 21
    }

    public enum WlanInterfaceState
    {
        NotReady = 0,
        Connected = 1,
        Disconnected = 4
    }

    public enum Dot11AuthAlgorithm
    {
        IEEE80211_Open = 1,
        RSNA_PSK = 7
    }

    public struct Dot11Ssid
    {
        public uint SSIDLength;
        public byte[] SSID;
    }

    public struct WlanNotificationData
    {
        public WlanNotificationSource notificationSource;
        public int notificationCode;
    }

    public struct WlanConnectionNotificationData
    {
        public string profileName;
        public Dot11Ssid dot11Ssid;
    }

    public struct WlanConnectionAttributes
    {
        public string profileName;
    }

    public struct WlanAvailableNetwork
    {
        public Dot11Ssid dot11Ssid;
        public Dot11AuthAlgorithm dot11DefaultAuthAlgorithm;
    }
}
