/*
 * Declares P/Invoke signatures for the Event Tracing for Windows provider calls in advapi32, with
 * the EVENT_DESCRIPTOR layout that EventWrite takes, plus the hosted-network state enum that the
 * service contract returns. A caller registers a provider by GUID to get a handle, writes events
 * through that handle, then unregisters it. The void* parameters need the assembly built with
 * unsafe code allowed.
 */
using System;
using System.Runtime.InteropServices;

namespace Shareit.Foundation.Native
{
    public static class NativeMethods
    {
        /// <summary>
        /// EVENT_DESCRIPTOR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct EventDescriptor
        {
            /// <summary>
            /// The fields keep the native struct's order and sizes, since LayoutKind.Sequential
            /// marshals them as declared.
            /// </summary>
            public ushort Id;
            public byte Version;
            public byte Channel;
            public byte Level;
            public byte Opcode;
            public ushort Task;
            public ulong Keyword;
        }

        /// <summary>
        /// WLAN_HOSTED_NETWORK_STATE, and Failure when the service cannot tell.
        /// </summary>
        public enum WlanHostedNetworkState
        {
            Unavailable,
            Idle,
            Active,
            Failure
        }

        /// <summary>
        /// The registration handle comes back through the ref long; the uint result is a Win32
        /// status, zero on success.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern unsafe uint EventRegister(ref Guid providerId, void* enableCallback, void* callbackContext, ref long registrationHandle);

        [DllImport("advapi32.dll")]
        public static extern unsafe uint EventWrite(long registrationHandle, ref EventDescriptor eventDescriptor, uint userDataCount, void* userData);

        [DllImport("advapi32.dll")]
        public static extern uint EventUnregister(long registrationHandle);
    }
}
