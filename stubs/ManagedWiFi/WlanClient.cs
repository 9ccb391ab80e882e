// Stand-in for the ManagedWiFi library (Windows' native Wi-Fi API) over a simulated adapter.
// The networks in the air are files in the stand-ins' shared state folder, air/<SSID>, whose
// lines are the authentication (a Dot11AuthAlgorithm name) and the key. The adapter is off while
// the Wi-Fi radio (the Windows.Devices.Radios stand-in) is off. Scans and connections finish on
// another thread, and as on Windows every WlanClient of the process gets the notifications.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using ManagedWiFi.Wlan;
using Stubs;
using Windows.Devices.Radios;

namespace ManagedWiFi
{
    public class WlanClient
    {
        private static readonly List<WlanInterface> AllInterfaces = new List<WlanInterface>();

        /// <summary>
        /// Profile name to the profile XML set for it.
        /// </summary>
        private static readonly Dictionary<string, XmlDocument> Profiles = new Dictionary<string, XmlDocument>();

        private static string _connectedProfile;

        public WlanClient()
        {
            Interfaces = new[] { new WlanInterface() };
            lock (AllInterfaces)
            {
                AllInterfaces.Add(Interfaces[0]);
            }
        }

        public WlanInterface[] Interfaces { get; private set; }

        private static bool RadioOn
        {
            get { return Radio.GetRadiosAsync().Result.First(r => r.Kind == RadioKind.WiFi).State == RadioState.On; }
        }

        private static void Notify(WlanNotificationCodeAcm code, string profileName, string ssid)
        {
            WlanNotificationData data = new WlanNotificationData { notificationSource = WlanNotificationSource.Acm, notificationCode = (int)code };
            byte[] bytes = Encoding.UTF8.GetBytes(ssid ?? "");
            WlanConnectionNotificationData connection = new WlanConnectionNotificationData
            {
                profileName = profileName,
                dot11Ssid = new Dot11Ssid { SSID = bytes, SSIDLength = (uint)bytes.Length }
            };
            WlanInterface[] interfaces;
            lock (AllInterfaces)
            {
                interfaces = AllInterfaces.ToArray();
            }
            foreach (WlanInterface wlanInterface in interfaces)
            {
                wlanInterface.Raise(data, connection, profileName != null);
            }
        }

        private static void Later(Action action)
        {
            new Thread(() => action()) { IsBackground = true }.Start();
        }

        public class WlanInterface
        {
            public delegate void WlanNotificationEventHandler(WlanNotificationData notifyData);

            public delegate void WlanConnectionNotificationEventHandler(WlanNotificationData notifyData, WlanConnectionNotificationData connNotifyData);

            /// <summary>
            /// Scan and interface notifications.
            /// </summary>
            public event WlanNotificationEventHandler WlanNotification;

            /// <summary>
            /// Connection notifications, with the profile and SSID they concern.
            /// </summary>
            public event WlanConnectionNotificationEventHandler WlanConnectionNotification;

            public WlanInterfaceState InterfaceState
            {
                get
                {
                    if (!RadioOn)
                    {
                        return WlanInterfaceState.NotReady;
                    }
                    return _connectedProfile != null ? WlanInterfaceState.Connected : WlanInterfaceState.Disconnected;
                }
            }

            /// <summary>
            /// Throws while the interface is not connected.
            /// </summary>
            public WlanConnectionAttributes CurrentConnection
            {
                get
                {
                    if (InterfaceState != WlanInterfaceState.Connected)
                    {
                        throw new InvalidOperationException("The interface is not connected.");
                    }
                    return new WlanConnectionAttributes { profileName = _connectedProfile };
                }
            }

            public void Scan()
            {
                Later(() => Notify(RadioOn ? WlanNotificationCodeAcm.ScanComplete : WlanNotificationCodeAcm.InterfaceRemoval, null, null));
            }

            public WlanAvailableNetwork[] GetAvailableNetworkList()
            {
                if (!RadioOn)
                {
                    return new WlanAvailableNetwork[0];
                }
                return Directory.GetFiles(StubState.Folder("air")).Select(path =>
                {
                    byte[] ssid = Encoding.UTF8.GetBytes(Path.GetFileName(path));
                    return new WlanAvailableNetwork
                    {
                        dot11Ssid = new Dot11Ssid { SSID = ssid, SSIDLength = (uint)ssid.Length },
                        dot11DefaultAuthAlgorithm = (Dot11AuthAlgorithm)Enum.Parse(typeof(Dot11AuthAlgorithm), File.ReadAllLines(path)[0])
                    };
                }).ToArray();
            }

            /// <summary>
            /// Takes a WLAN profile XML (name, SSIDConfig, authentication, keyMaterial) and keeps
            /// it under its name, replacing any profile of that name.
            /// </summary>
            public void SetProfile(string profileXml)
            {
                XmlDocument profile = new XmlDocument();
                profile.LoadXml(profileXml);
                lock (Profiles)
                {
                    Profiles[Field(profile, "name")] = profile;
                }
            }

            /// <summary>
            /// Joins the network of a profile set before. The network must be in the air and, unless
            /// it is open, the profile's key must be its key; otherwise the attempt fails.
            /// </summary>
            public void Connect(string profileName)
            {
                Later(() =>
                {
                    XmlDocument profile;
                    lock (Profiles)
                    {
                        Profiles.TryGetValue(profileName, out profile);
                    }
                    if (!RadioOn)
                    {
                        Notify(WlanNotificationCodeAcm.InterfaceRemoval, null, null);
                        return;
                    }
                    string ssid = profile == null ? null : profile.GetElementsByTagName("SSID")[0]["name"].InnerText;
                    string path = ssid == null ? null : Path.Combine(StubState.Folder("air"), ssid);
                    if (path == null || !File.Exists(path) || !Accepts(File.ReadAllLines(path), profile))
                    {
                        Notify(WlanNotificationCodeAcm.ConnectionAttemptFail, profileName, ssid);
                        return;
                    }
                    Disconnect();
                    _connectedProfile = profileName;
                    Notify(WlanNotificationCodeAcm.ConnectionComplete, profileName, ssid);
                });
            }

            public void Disconnect()
            {
                string profileName = Interlocked.Exchange(ref _connectedProfile, null);
                if (profileName != null)
                {
                    Notify(WlanNotificationCodeAcm.Disconnected, profileName, profileName);
                }
            }

            internal void Raise(WlanNotificationData data, WlanConnectionNotificationData connection, bool isConnection)
            {
                if (isConnection)
                {
                    WlanConnectionNotification?.Invoke(data, connection);
                }
                else
                {
                    WlanNotification?.Invoke(data);
                }
            }

            private static bool Accepts(string[] network, XmlDocument profile)
            {
                if (network[0] == Dot11AuthAlgorithm.IEEE80211_Open.ToString())
                {
                    return Field(profile, "authentication") == "open";
                }
                return Field(profile, "authentication") != "open" && network.Length > 1 && Field(profile, "keyMaterial") == network[1];
            }

            private static string Field(XmlDocument profile, string name)
            {
                XmlNodeList nodes = profile.GetElementsByTagName(name);
                return nodes.Count > 0 ? nodes[0].InnerText : null;
            }
        }
    }
}
