/*
 * Declares the WCF operations a client calls on the hosted-network service: reading and setting
 * the hosted network's name and key, reading its authentication algorithm and state, starting and
 * stopping it, and setting an IP address with its mask.
 */
using System.Net;
using System.ServiceModel;
using Shareit.Foundation.Native;

namespace Shareit.Foundation.Service
{
    /// <summary>
    /// The hosted-network service's contract, served on HotspotConsts.HOTSPOT_SERVICE_URI.
    /// </summary>
    [ServiceContract]
    public interface IHostedNetworkService
    {
        [OperationContract]
        string GetHostedNetworkName();

        [OperationContract]
        void SetHostedNetworkName(string name);

        [OperationContract]
        string GetHostedNetworkKey();

        [OperationContract]
        void SetHostedNetworkKey(string key);

        [OperationContract]
        string GetHostedNetworkAuthAlgorithm();

        /// <summary>
        /// Returns the enum from NativeMethods, whose Failure member stands for a state the service
        /// cannot tell.
        /// </summary>
        [OperationContract]
        NativeMethods.WlanHostedNetworkState GetHostedNetworkStatus();

        [OperationContract]
        bool StartHostedNetwork();

        [OperationContract]
        bool StopHostedNetwork();

        [OperationContract]
        void SetIPAddress(IPAddress ipAddress, IPAddress mask);
    }
}
