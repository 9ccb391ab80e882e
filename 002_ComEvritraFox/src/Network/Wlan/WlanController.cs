/*
 * Wraps the first wireless interface that ManagedWiFi's WlanClient reports. It reads the adapter's
 * state, starts scans, looks up a scanned network by SSID, writes a profile and connects, and
 * disconnects. The constructor subscribes to the interface's notifications and maps ACM codes to
 * four events: scan finished (complete or failed), interface removed, connection complete with the
 * SSID bytes, and disconnected with the profile name. With no adapter the interface stays null,
 * each method does nothing or returns false or empty, and no event fires. A caller scans, waits
 * for WlanScanCompleted, gets the auth algorithm from IsConnectableWifiExist, then calls
 * ConnectWlan and waits for WlanConnected.
 */
using System.Text;
using Com.Evritra.Fox.Common;
using ManagedWiFi;
using ManagedWiFi.Wlan;

namespace Com.Evritra.Fox.Network.Wlan
{
    /// <summary>
    /// The PC's first Wi-Fi adapter, through ManagedWiFi. Scans and connections finish later and
    /// are reported by the events, on the thread that brings the system's notification.
    /// </summary>
    internal class WlanController
    {
        private readonly string LogTag = "WlanController";

        /// <summary>
        /// A WLAN profile named after the SSID: {0} the escaped name, {1} the SSID in hex,
        /// {2} authentication, {3} encryption, {4} the shared key element or nothing.
        /// </summary>
        private const string ProfileTemplate = "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>{0}</name><SSIDConfig><SSID><hex>{1}</hex><name>{0}</name></SSID></SSIDConfig><connectionType>ESS</connectionType><connectionMode>manual</connectionMode><MSM><security><authEncryption><authentication>{2}</authentication><encryption>{3}</encryption><useOneX>false</useOneX></authEncryption>{4}</security></MSM></WLANProfile>";
        /// <summary>
        /// Placed in the profile only for secured networks; protected false means keyMaterial is a
        /// plain passphrase.
        /// </summary>
        private const string SharedKeyTemplate = "<sharedKey><keyType>passPhrase</keyType><protected>false</protected><keyMaterial>{0}</keyMaterial></sharedKey>";

        public delegate void WlanConnectedEventHandler(object sender, ConnectedCompleteEventArgs e);
        public delegate void WlanDisconnectedEventHandler(object sender, DisconnectedEventArgs e);
        public delegate void WlanScanCompletedEventHandler(object sender, ScanCompletedEventArgs e);
        public delegate void WlanInterfaceDisabledEventHandler(object sender, InterfaceDisabledEventArgs e);

        public event WlanConnectedEventHandler WlanConnected;
        public event WlanDisconnectedEventHandler WlanDisconnected;
        /// <summary>
        /// Raised after every scan, failed ones included; the networks are then read with
        /// IsConnectableWifiExist.
        /// </summary>
        public event WlanScanCompletedEventHandler WlanScanCompleted;
        public event WlanInterfaceDisabledEventHandler WlanInterfaceDisabled;

        /// <summary>
        /// Null when no adapter was found; every public method checks it first.
        /// </summary>
        private readonly WlanClient.WlanInterface _interface;

        public WlanController()
        {
            WlanClient client = new WlanClient();
            // Only the first interface is used; any other adapters are ignored.
            if (client.Interfaces.Length > 0)
            {
                _interface = client.Interfaces[0];
                _interface.WlanNotification += OnNotification;
                _interface.WlanConnectionNotification += OnConnectionNotification;
            }
            else
            {
                Logger.Instance.Warn(LogTag, "WlanController", "no wireless adapter");
            }
        }

        public bool IsWifiEnabled()
        {
            // Only NotReady counts as disabled; any other state, disconnected included, counts as
            // enabled.
            return _interface != null && _interface.InterfaceState != WlanInterfaceState.NotReady;
        }

        /// <summary>
        /// The connected network's name, or an empty string.
        /// </summary>
        public string GetConnectedWifiName()
        {
            // CurrentConnection is read only in the Connected state, so the query never runs
            // without a connection to report.
            if (_interface == null || _interface.InterfaceState != WlanInterfaceState.Connected)
            {
                return string.Empty;
            }
            // For profiles written by ConnectWlan this is the SSID, since the template names the
            // profile after it.
            return _interface.CurrentConnection.profileName;
        }

        public void ScanWlan()
        {
            if (_interface != null)
            {
                // Returns at once; the results arrive later through WlanScanCompleted.
                _interface.Scan();
            }
        }

        /// <summary>
        /// True when the last scan saw the SSID; authAlgorithm is then set to the network's.
        /// </summary>
        public bool IsConnectableWifiExist(string ssid, ref Dot11AuthAlgorithm authAlgorithm)
        {
            if (_interface == null)
            {
                return false;
            }
            // The first network whose decoded SSID matches wins, so when several entries share an
            // SSID, the algorithm of the first one is taken.
            foreach (WlanAvailableNetwork network in _interface.GetAvailableNetworkList())
            {
                Dot11Ssid networkSsid = new Dot11Ssid { SSID = network.dot11Ssid.SSID, SSIDLength = network.dot11Ssid.SSIDLength };
                if (Utility.GetSSIDName(networkSsid) == ssid)
                {
                    // authAlgorithm is written only on a match; otherwise the caller's value is
                    // left as it was.
                    authAlgorithm = (Dot11AuthAlgorithm)network.dot11DefaultAuthAlgorithm;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sets a profile named after the SSID and connects with it; an open network takes no key.
        /// </summary>
        public void ConnectWlan(string ssid, Dot11AuthAlgorithm authAlgorithm, string key)
        {
            if (_interface == null)
            {
                return;
            }
            // Any algorithm other than open gets WPA2PSK with AES, whatever the network reported.
            bool open = authAlgorithm == Dot11AuthAlgorithm.IEEE80211_Open;
            // A null key becomes empty before escaping; for an open network {4} is empty, so no
            // sharedKey element is written.
            string sharedKey = open ? string.Empty : string.Format(SharedKeyTemplate, Utility.ReplaceXMLSpecialChars(key ?? string.Empty));
            // The name is escaped for XML text, while {1} carries the SSID in hex.
            string name = Utility.ReplaceXMLSpecialChars(ssid);
            _interface.SetProfile(string.Format(ProfileTemplate, name, Utility.ToHexString(ssid), open ? "open" : "WPA2PSK", open ? "none" : "AES", sharedKey));
            // Connect takes the profile name, which is the SSID, right after the profile has been
            // set.
            _interface.Connect(ssid);
        }

        public void DisconnectWlan()
        {
            if (_interface != null)
            {
                _interface.Disconnect();
            }
        }

        private void OnNotification(WlanNotificationData data)
        {
            // Only ACM notifications are mapped; notifications from other sources are dropped.
            if (data.notificationSource != WlanNotificationSource.Acm)
            {
                return;
            }
            switch ((WlanNotificationCodeAcm)data.notificationCode)
            {
                // A failed scan raises the same event as a finished one, so listeners re-read the
                // network list rather than assume it has results.
                case WlanNotificationCodeAcm.ScanComplete:
                case WlanNotificationCodeAcm.ScanFail:
                    WlanScanCompleted?.Invoke(this, new ScanCompletedEventArgs());
                    break;
                // Removal of the adapter is reported as disabled; the interface field is not
                // cleared.
                case WlanNotificationCodeAcm.InterfaceRemoval:
                    WlanInterfaceDisabled?.Invoke(this, new InterfaceDisabledEventArgs());
                    break;
            }
        }

        private void OnConnectionNotification(WlanNotificationData data, WlanConnectionNotificationData connection)
        {
            Logger.Instance.Debug(LogTag, "OnConnectionNotification", "code = {0}, profile = {1}", data.notificationCode, connection.profileName);
            switch ((WlanNotificationCodeAcm)data.notificationCode)
            {
                case WlanNotificationCodeAcm.ConnectionComplete:
                    // Passes the raw SSID bytes and length rather than a name; listeners decode
                    // them.
                    WlanConnected?.Invoke(this, new ConnectedCompleteEventArgs { SSID = connection.dot11Ssid.SSID, SSIDLength = (int)connection.dot11Ssid.SSIDLength });
                    break;
                case WlanNotificationCodeAcm.Disconnected:
                    // Passes the profile name rather than the SSID, unlike WlanConnected.
                    WlanDisconnected?.Invoke(this, new DisconnectedEventArgs { ProfileName = connection.profileName });
                    break;
            }
        }
    }
}
