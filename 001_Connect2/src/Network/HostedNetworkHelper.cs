/*
 * Gives the rest of the app static access to the hotspot service through WCF over a named pipe.
 * Every call goes through one lazily built HostedNetworkProxy. The proxy checks its IsEnabled
 * flag, forwards the call over its channel, and turns any exception into a logged error and a
 * default result. When the channel faults, the proxy is replaced and IsEnabled is carried over.
 * IsHostedNetworkStarted is a plain flag that this class and NetworkManager both write after start
 * and stop calls.
 */
using Shareit.Foundation.Native;
using Shareit.Foundation.Service;
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Connect2.Network
{
    /// <summary>
    /// Manage the hosted network.
    /// </summary>
    public static class HostedNetworkHelper
    {
        #region Client

        /// <summary>
        /// Named pipe with transport security; NetworkManager builds the same binding and address
        /// for its own proxy.
        /// </summary>
        static readonly Binding Binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
        static readonly EndpointAddress Address = new EndpointAddress(Shareit.Foundation.Network.HotspotConsts.HOTSPOT_SERVICE_URI);

        /// <summary>
        /// Null until the first property or method use, when ServiceProxy creates it.
        /// </summary>
        static HostedNetworkProxy proxy;
        static HostedNetworkProxy ServiceProxy
        {
            get
            {
                if (proxy == null)
                {
                    InitializeClient();
                }

                return proxy;
            }
        }
        /// <summary>
        /// Initialize service client.
        /// </summary>
        private static void InitializeClient()
        {
            // A faulted WCF channel cannot be reused. The old proxy is aborted and a fresh one
            // takes its place, keeping its IsEnabled.
            if (proxy != null)
            {
                proxy.Abort();
            }
            // The initializer reads the old proxy before the field is reassigned. For the very
            // first proxy that value is null, so IsEnabled starts false.
            proxy = new HostedNetworkProxy(Binding, Address) { IsEnabled = proxy != null && proxy.IsEnabled };
            // Each new proxy gets its own handler, so a fault on the replacement triggers another
            // replacement.
            proxy.InnerChannel.Faulted += (sender, args) =>
            {
                InitializeClient();
            };
        }

        #endregion

        #region 属性
        /// <summary>
        /// 热点服务是否可用
        /// The proxy's IsEnabled; NetworkManager.StartServiceSync sets it.
        /// </summary>
        public static bool IsHostedNetworkAvailable
        {
            // Reading this creates the proxy if needed. Writing it switches every proxy call on or
            // off.
            get { return ServiceProxy.IsEnabled; }
            set { ServiceProxy.IsEnabled = value; }
        }

        public static string HostedNetworkSSID
        {
            // Returns null when the proxy is disabled or the call fails.
            get { return ServiceProxy.GetHostedNetworkName(); }
            set { ServiceProxy.SetHostedNetworkName(value); }
        }

        public static string HostedNetworkPresharedKey
        {
            get { return ServiceProxy.GetHostedNetworkKey(); }
            set { ServiceProxy.SetHostedNetworkKey(value); }
        }

        public static string HostedNetworkAuthentication { get { return ServiceProxy.GetHostedNetworkAuthAlgorithm(); } }

        /// <summary>
        /// Not read from the service. It holds only the last start or stop result recorded by this
        /// class or by NetworkManager.
        /// </summary>
        public static bool IsHostedNetworkStarted { get; set; }
        #endregion

        #region 静态方法
        /// <summary>
        /// 启动热点
        /// </summary>
        public static void StartHostedNetwork()
        {
            // False when the proxy is disabled, when the service reports failure, or when the call
            // throws.
            IsHostedNetworkStarted = ServiceProxy.StartHostedNetwork();
        }

        /// <summary>
        /// 关闭热点
        /// </summary>
        public static void StopHostedNetwork()
        {
            ServiceProxy.StopHostedNetwork();
            // Set to false whatever the stop call returned, even when the proxy is disabled and
            // nothing was sent.
            IsHostedNetworkStarted = false;
        }

        /// <summary>
        /// 重启热点
        /// </summary>
        public static void RestartHostedNetwork()
        {
            StopHostedNetwork();
            // After a restart the flag matches only the result of the start.
            StartHostedNetwork();
        }

        /// <summary>
        /// 设置内置热点的IP地址
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="mask"></param>
        public static void SetIPAddress(IPAddress ip, IPAddress mask)
        {
            ServiceProxy.SetIPAddress(ip, mask);
        }

        public static void Close()
        {
            try
            {
                // Close throws on a faulted channel; Abort then tears the channel down without the
                // graceful close.
                ServiceProxy.Close();
            }
            catch
            {
                ServiceProxy.Abort();
            }
        }
        #endregion
    }

    /// <summary>
    /// Client for IHostedNetworkService that wraps each operation in the same pattern: check
    /// IsEnabled, call Channel, and on an exception log it and return the default.
    /// </summary>
    internal class HostedNetworkProxy : ClientBase<IHostedNetworkService>, IHostedNetworkService
    {
        public HostedNetworkProxy(Binding binding, System.ServiceModel.EndpointAddress address) : base(binding, address)
        {
        }

        /// <summary>
        /// Defaults to false; a proxy created after a fault takes the old one's value. While false,
        /// every call is a no-op that returns the default.
        /// </summary>
        public bool IsEnabled { get; set; }

        public string GetHostedNetworkName()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkName() : null;
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "GetHostedNetworkName: Caught unexpected exception");
            }

            return null;
        }

        public void SetHostedNetworkName(string name)
        {
            try
            {
                if (IsEnabled)
                {
                    Channel.SetHostedNetworkName(name);
                }
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "SetHostedNetworkName: Caught unexpected exception");
            }
        }

        public string GetHostedNetworkKey()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkKey() : null;
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "GetHostedNetworkKey: Caught unexpected exception");
            }

            return null;
        }

        public void SetHostedNetworkKey(string key)
        {
            try
            {
                if (IsEnabled)
                {
                    Channel.SetHostedNetworkKey(key);
                }
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "SetHostedNetworkKey: Caught unexpected exception");
            }
        }

        public string GetHostedNetworkAuthAlgorithm()
        {
            try
            {
                return IsEnabled ? Channel.GetHostedNetworkAuthAlgorithm() : null;
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "GetHostedNetworkAuthAlgorithm: Caught unexpected exception");
            }

            return null;
        }

        public NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus()
        {
            try
            {
                // Disabled or failing calls report Failure. Unlike the other methods, this one
                // writes no log entry.
                return IsEnabled ? Channel.GetHostedNetworkStatus() : NativeMethods.WlanHostedNetworkState.Failure;
            }
            catch (Exception)
            {
                return NativeMethods.WlanHostedNetworkState.Failure;
            }
        }

        public bool StartHostedNetwork()
        {
            try
            {
                return IsEnabled ? Channel.StartHostedNetwork() : false;
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "StartHostedNetwork: Caught unexpected exception");
            }

            return false;
        }

        public bool StopHostedNetwork()
        {
            try
            {
                return IsEnabled ? Channel.StopHostedNetwork() : false;
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "StopHostedNetwork: Caught unexpected exception");
            }

            return false;
        }

        public void SetIPAddress(IPAddress ipAddress, IPAddress mask)
        {
            try
            {
                if (IsEnabled)
                {
                    Channel.SetIPAddress(ipAddress, mask);
                }
            }
            catch (Exception ex)
            {
                ConnectTo.Foundation.Business.Env.Instance.Logger.Error(ex, "SetIPAddress: Caught unexpected exception");
            }
        }
    }
}
