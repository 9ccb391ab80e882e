/*
 * Starts and stops the hotspot service and the hosted network it provides, and raises an event for
 * Wi-Fi connection changes on the first wireless interface. StartHostedNetwork queues work that
 * first tries to get the service running. That work checks the service is installed, writes an
 * event under a start GUID and waits for the Running state. It then sets the SSID and key and
 * starts hosting through this class's own proxy. Enabling both proxies in StartServiceSync is what
 * lets later hotspot calls reach the service. Dispose stops hosting and writes a stop event.
 */
using ManagedWiFi;
using System;
using System.Runtime.InteropServices;
using ConnectTo.Foundation.Business;
using System.Linq;
using System.Threading;
using Shareit.Foundation.Data;
using Shareit.Foundation.Native;
using Shareit.Foundation.Service;
using Shareit.Foundation.Network;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ConnectTo.Foundation.Core;
using System.ServiceProcess;
using ManagedWiFi.Wlan;

namespace Connect2.Network
{
    /// <summary>
    /// Singleton that keeps its own static proxy, separate from HostedNetworkHelper's. StartServiceSync
    /// sets IsEnabled on both.
    /// </summary>
    public class NetworkManager : IDisposable
    {
        #region Client
        static readonly Binding Binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
        static readonly EndpointAddress Address = new EndpointAddress(Shareit.Foundation.Network.HotspotConsts.HOTSPOT_SERVICE_URI);

        /// <summary>
        /// Null until first use. It is built and replaced on fault exactly as in
        /// HostedNetworkHelper.
        /// </summary>
        static HostedNetworkProxy hostedNetworkProxy;
        static HostedNetworkProxy ServiceProxy
        {
            get
            {
                if (hostedNetworkProxy == null)
                {
                    InitializeClient();
                }

                return hostedNetworkProxy;
            }
        }
        ServiceController hostNetworkServiceController;
        #region StartService

        /// <summary>
        /// Set only after a successful wait for Running. StopHostedNetwork does nothing until it is
        /// true.
        /// </summary>
        static bool hotspotServiceStarted = false;

        const uint ERROR_TIMEOUT = 1460;

        static readonly object L = new object();
        /// <summary>
        /// Start the service synchronously.
        /// </summary>
        /// <param name="maxWaitTime">How long to wait for the service to run, in seconds.</param>
        /// <returns>True if started successfully.</returns>
        static unsafe bool StartServiceSync(double maxWaitTime)
        {
            // If the service is not installed, the proxies are disabled, so every later hotspot
            // call becomes a no-op.
            if (!ServiceController.GetServices().Any(s => s.ServiceName.Equals(Shareit.Foundation.Network.HotspotConsts.HOTSPOT_SERVICE_NAME, StringComparison.OrdinalIgnoreCase)))
            {
                ServiceProxy.IsEnabled = HostedNetworkHelper.IsHostedNetworkAvailable = false;
                ConnectTo.Foundation.Business.Env.Instance.Logger.Warn("Not installed service");
                return false;
            }

            // Both proxies are enabled as soon as the service is known to be installed, before it
            // is known whether the service starts.
            ServiceProxy.IsEnabled = HostedNetworkHelper.IsHostedNetworkAvailable = true;

            long eventRegistrationHandle = 0;
            // Registers an event provider under ServiceStartGuid. A nonzero result skips both the
            // write and the wait, and it becomes the method's false return.
            uint win32Error = NativeMethods.EventRegister(ref HotspotConsts.ServiceStartGuid, null, null, ref eventRegistrationHandle);
            if (win32Error == 0)
            {
                NativeMethods.EventDescriptor eventDescriptor = new NativeMethods.EventDescriptor();
                // Writes one event with an empty descriptor and no payload.
                win32Error = NativeMethods.EventWrite(eventRegistrationHandle, ref eventDescriptor, 0, null);
                using (ServiceController controller = new ServiceController(HotspotConsts.HOTSPOT_SERVICE_NAME))
                {
                    try
                    {
                        // Waits only when the start event was written, and at most maxWaitTime
                        // seconds. StartHostedNetwork calls this from a thread-pool thread.
                        if (win32Error == 0)
                        {
                            controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(maxWaitTime));
                            // Example: with maxWaitTime 10, if the service reaches Running after 3
                            // seconds the wait returns then and the flag is set; if the service is
                            // already running, the wait returns at once.
                            hotspotServiceStarted = true;
                        }
                    }
                    catch (System.ServiceProcess.TimeoutException)
                    {
                        // A timeout leaves hotspotServiceStarted false and makes the method return
                        // false.
                        win32Error = ERROR_TIMEOUT;
                    }
                }
            }
            NativeMethods.EventUnregister(eventRegistrationHandle);

            // True only when registration and the event write returned 0 and the service ran in time.
            return win32Error == 0;
        }
        /// <summary>
        /// Initialize service client.
        /// </summary>
        private static void InitializeClient()
        {
            if (hostedNetworkProxy != null)
            {
                hostedNetworkProxy.Abort();
            }
            // The replacement keeps the faulted proxy's IsEnabled.
            hostedNetworkProxy = new HostedNetworkProxy(Binding, Address) { IsEnabled = hostedNetworkProxy != null && hostedNetworkProxy.IsEnabled };
            // The fault handler is attached to each new proxy, as in HostedNetworkHelper.
            hostedNetworkProxy.InnerChannel.Faulted += (sender, args) =>
            {
                InitializeClient();
            };
        }

        #endregion

        #endregion

        #region Static

        /// <summary>
        /// Created by the static field initializer, so the constructor and its Wi-Fi subscription
        /// run once per process.
        /// </summary>
        private static NetworkManager instance = new NetworkManager();

        /// <summary>
        /// Gets the sigleton instance.
        /// </summary>
        public static NetworkManager Instance
        {
            get { return instance; }
        }
        #endregion

        #region Constructor
        private NetworkManager()
        {
            // Without a wireless interface no handler is attached, and
            // NetworkConnectionStatusChanged never fires.
            if (HasWirelessAdapter)
            {
                if (null != WirelessAdapter)
                {
                    WirelessAdapter.WlanConnectionNotification += (data, notifyData) =>
                    {
                        string ssid = notifyData.profileName;
                        // 不判断是否本机网卡产生的消息记录的话，控件收到的消息可能是连接到热点的设备发送过来的。
                        WlanNotificationSource notificationSource = data.notificationSource;
                        if (notificationSource == WlanNotificationSource.Acm)
                        {
                            // The raw notification code is cast to the ACM code enum before it is
                            // raised.
                            HandleACMNotification(ssid, (WlanNotificationCodeAcm)data.notificationCode);
                        }
                    };
                }
            }
        }
        #endregion

        #region Exposed method

        /// <summary>
        /// Stop the service.
        /// </summary>
        /// <returns>True if succeeded.</returns>
        public unsafe bool StopService()
        {
            // Follows the start path but does not wait: it writes one event under ServiceStopGuid
            // and reports whether registration and the write both returned 0.
            long eventRegistrationHandle = 0;
            uint win32Error = NativeMethods.EventRegister(ref HotspotConsts.ServiceStopGuid, null, null, ref eventRegistrationHandle);
            if (win32Error == 0)
            {
                NativeMethods.EventDescriptor eventDescriptor = new NativeMethods.EventDescriptor();
                win32Error = NativeMethods.EventWrite(eventRegistrationHandle, ref eventDescriptor, 0, null);
            }
            NativeMethods.EventUnregister(eventRegistrationHandle);
            return win32Error == 0;
        }

        public String HostedNetworkName
        {
            get;
            private set;
        }

        /// <summary>
        /// 判断内置热点服务是否已启用
        /// </summary>
        bool IsHostNetworkServiceRunning
        {
            get
            {
                try
                {
                    // The previous controller is disposed first, so only one is held at a time.
                    hostNetworkServiceController?.Dispose();
                    hostNetworkServiceController = new ServiceController(Shareit.Foundation.Network.HotspotConsts.HOTSPOT_SERVICE_NAME);
                    // Any exception, such as the one Status throws when no service has that name,
                    // gives false.
                    return hostNetworkServiceController.Status == ServiceControllerStatus.Running;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// 启动热点
        /// </summary>
        /// <param name="ssid">热点名称</param>
        /// <param name="pwd">热点密码</param>
        /// <param name="maxWaitTime">最大等待时间，单位:秒</param>
        internal void StartHostedNetwork(string ssid, string pwd, double maxWaitTime)
        {
            // Returns at once. The service start and the hotspot start run on a thread-pool
            // thread, and their results are not reported to the caller.
            ThreadPool.QueueUserWorkItem(status =>
            {
                // StartHotspot runs even when this returns false. With the proxies disabled, its
                // calls do nothing and the shared started flag ends up false.
                StartServiceSync(maxWaitTime);
                StartHotspot(ssid, pwd);
            });
        }

        /// <summary>
        /// Start hotspot
        /// </summary>
        /// <param name="ssid">SSID</param>
        /// <param name="passphrase">Password</param>
        /// <returns>True if succeeded.</returns>
        private bool StartHotspot(string ssid, string passphrase)
        {
            // Any active hosted network is stopped before the name and key are changed.
            this.StopHostedNetwork();

            // Set name and pwd.
            ServiceProxy.SetHostedNetworkName(ssid);
            ServiceProxy.SetHostedNetworkKey(passphrase);

            // Start hosting.
            bool result = ServiceProxy.StartHostedNetwork();
            int error = Marshal.GetLastWin32Error();

            // The helper's shared flag is updated from this proxy's result.
            HostedNetworkHelper.IsHostedNetworkStarted = result;
            if (result)
            {
                // HostedNetworkName changes only on success; after a failure it keeps its previous
                // value.
                this.HostedNetworkName = ssid;
            }
            return result;
        }

        public String Password { get; set; }

        /// <summary>
        /// Stop the hosted network.
        /// </summary>
        public void StopHostedNetwork()
        {
            // Stops only when StartServiceSync saw the service running and the network reports
            // Active. Otherwise nothing changes, including HostedNetworkName.
            if (hotspotServiceStarted && ServiceProxy.GetHostedNetworkStatus() == NativeMethods.WlanHostedNetworkState.Active)
            {
                ServiceProxy.StopHostedNetwork();
                this.HostedNetworkName = null;
                HostedNetworkHelper.IsHostedNetworkStarted = false;
            }
        }

        private WlanClient WlanClient
        {
            get
            {
                // A failed WlanClient construction is swallowed and leaves the handle null, so the
                // next access tries again.
                if (null == wlanHandle)
                {
                    try
                    {
                        wlanHandle = new WlanClient();
                    }
                    catch
                    {
                    }
                }

                return wlanHandle;
            }
        }

        /// <summary>
        /// Gets if the computer has wireless adapter.
        /// </summary>
        public bool HasWirelessAdapter
        {
            // False when the client could not be created or lists no interfaces.
            get { return null != WlanClient && WlanClient.Interfaces.Length > 0; }
        }

        /// <summary>
        /// Gets the wireless card.
        /// 这里先简单处理只处理一个网卡，实际情况下一个电脑可能放置了多个网卡.
        /// </summary>
        public WlanClient.WlanInterface WirelessAdapter
        {
            get
            {
                if (!this.HasWirelessAdapter)
                {
                    return null;
                }

                return WlanClient.Interfaces[0];
            }
        }
        #endregion

        #region WifiHelper

        public const int Timeout = 1;
        internal const double ScanTimeout = 15 * 1000;
        private readonly WlanClient.WlanInterface adapter;
        #endregion

        #region Fields

        WlanClient wlanHandle;
        #endregion

        private ManagedWiFi.Wlan.WlanAvailableNetwork? _CurrentConnectedNetwork = null;
        private bool _IsSwitchWirelessNetwork = false;
        private void HandleACMNotification(string ssid, WlanNotificationCodeAcm code)
        {
            // With no subscribers the notification is dropped.
            NetworkConnectionStatusChanged?.Invoke(ssid, code);
        }

        public event Action<string, WlanNotificationCodeAcm> NetworkConnectionStatusChanged;

        public void Dispose()
        {
            // Stops hosting before it writes the stop event for the service.
            this.StopHostedNetwork();
            this.StopService();
        }
    }
}
