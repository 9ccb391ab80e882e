using System;

namespace Com.Evritra.Fox.Network.Wlan
{
    internal struct Dot11Ssid
    {
        public uint SSIDLength;
        public byte[] SSID;
    }

    /// <summary>
    /// Values are the system's DOT11_AUTH_ALGORITHM values.
    /// </summary>
    internal enum Dot11AuthAlgorithm
    {
        IEEE80211_Open = 1,
        RSNA_PSK = 7
    }

    internal class ConnectedCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Only the first SSIDLength bytes hold the name.
        /// </summary>
        public byte[] SSID { get; set; }
        public int SSIDLength { get; set; }
    }

    internal class DisconnectedEventArgs : EventArgs
    {
        public string ProfileName { get; set; }
    }

    internal class ScanCompletedEventArgs : EventArgs
    {
    }

    internal class InterfaceDisabledEventArgs : EventArgs
    {
    }
}
