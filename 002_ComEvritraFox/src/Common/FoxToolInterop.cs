/*
 * Routes each Bluetooth socket, server and address call to one of two native libraries,
 * FoxTool32.dll or FoxTool64.dll, which export the same entry points, so callers see a single set
 * of methods. The socket and address wrappers check IsX86, which reads the process environment
 * once and caches the answer in _isX86, then pass their arguments straight through and return the
 * native result untranslated. Initialize hands the native side a callback that forwards its log
 * text into Logger at Info level. Setting the radio state differs: on Windows 10, detected once
 * from the ntdll.dll file version, it loads a helper assembly by reflection instead of calling
 * native code.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace Com.Evritra.Fox.Common
{
    internal class FoxToolInterop
    {
        private static readonly string TAG = "FoxTool";

        /// <summary>
        /// Tri-state cache: -1 means not yet checked, 1 means a 32-bit x86 process, 0 anything
        /// else.
        /// </summary>
        private static int _isX86 = -1;

        /// <summary>
        /// Same tri-state cache for the Windows 10 check; it stays -1 when the version read fails,
        /// so the check is tried again on the next call.
        /// </summary>
        private static int _isWin10 = -1;

        /// <summary>
        /// Signature of the callback the native libraries use to pass log text back; Initialize
        /// binds it to LogFromFoxTool.
        /// </summary>
        public delegate void LoggerCallBack(string log);

        /// <summary>
        /// The 32-bit imports mirror the 64-bit ones below entry for entry, and each pair must keep
        /// the same signature because the wrappers pass identical arguments to either. CharSet.Auto
        /// marshals strings as UTF-16 on Windows.
        /// </summary>
        [DllImport("FoxTool32.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Initialize32(LoggerCallBack outputlog);

        [DllImport("FoxTool32.dll", EntryPoint = "SocketSend", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Send32(IntPtr socketID, byte[] content, int length);

        [DllImport("FoxTool32.dll", EntryPoint = "SocketRecv", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Recv32(IntPtr socketID, byte[] buffer, int length);

        [DllImport("FoxTool32.dll", EntryPoint = "ClientConnect", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Connect32(ref IntPtr socketID, string address, string serviceGUID);

        [DllImport("FoxTool32.dll", EntryPoint = "SocketClose", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int CloseSocket32(ref IntPtr socketID);

        [DllImport("FoxTool32.dll", EntryPoint = "ServerListen", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Listen32(ref IntPtr serverEntry, string serviceGUID);

        [DllImport("FoxTool32.dll", EntryPoint = "ServerAccept", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Accept32(IntPtr serverEntry, ref IntPtr newSocket);

        [DllImport("FoxTool32.dll", EntryPoint = "ServerClose", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int CloseServer32(ref IntPtr serverEntry);

        /// <summary>
        /// The native side writes the address into the StringBuilder, so the caller must give it
        /// enough capacity; Utility passes one of 30 characters.
        /// </summary>
        [DllImport("FoxTool32.dll", EntryPoint = "GetBthAddress", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetBthAddress32(StringBuilder address);

        [DllImport("FoxTool32.dll", EntryPoint = "GetPeerBthAddress", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetPeerBthAddress32(IntPtr socketID, StringBuilder address);

        [DllImport("FoxTool32.dll", EntryPoint = "IsBthEnabled", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool IsBthEnabled32();

        [DllImport("FoxTool32.dll", EntryPoint = "SetBluetoothState", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int SetBluetoothState32(bool bState);

        [DllImport("FoxTool64.dll", EntryPoint = "Initialize", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Initialize64(LoggerCallBack outputlog);

        [DllImport("FoxTool64.dll", EntryPoint = "SocketSend", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Send64(IntPtr socketID, byte[] content, int length);

        [DllImport("FoxTool64.dll", EntryPoint = "SocketRecv", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Recv64(IntPtr socketID, byte[] buffer, int length);

        [DllImport("FoxTool64.dll", EntryPoint = "ClientConnect", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Connect64(ref IntPtr socketID, string address, string serviceGUID);

        [DllImport("FoxTool64.dll", EntryPoint = "SocketClose", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int CloseSocket64(ref IntPtr socketID);

        [DllImport("FoxTool64.dll", EntryPoint = "ServerListen", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Listen64(ref IntPtr serverEntry, string serviceGUID);

        [DllImport("FoxTool64.dll", EntryPoint = "ServerAccept", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int Accept64(IntPtr serverEntry, ref IntPtr newSocket);

        [DllImport("FoxTool64.dll", EntryPoint = "ServerClose", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int CloseServer64(ref IntPtr serverEntry);

        [DllImport("FoxTool64.dll", EntryPoint = "GetBthAddress", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetBthAddress64(StringBuilder address);

        [DllImport("FoxTool64.dll", EntryPoint = "GetPeerBthAddress", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int GetPeerBthAddress64(IntPtr socketID, StringBuilder address);

        [DllImport("FoxTool64.dll", EntryPoint = "IsBthEnabled", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern bool IsBthEnabled64();

        [DllImport("FoxTool64.dll", EntryPoint = "SetBluetoothState", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Auto)]
        private static extern int SetBluetoothState64(bool bState);

        /// <summary>
        /// Holds the delegate handed to native code; keeping it in a static field keeps it
        /// reachable, so the garbage collector does not reclaim it while the native library can
        /// still call it.
        /// </summary>
        public static LoggerCallBack logcallback;

        private static bool IsX86
        {
            get
            {
                // Concurrent first calls may each run the check; they all store the same value.
                if (_isX86 == -1)
                {
                    // On Windows, PROCESSOR_ARCHITECTURE reports the bitness of the running
                    // process, so a 32-bit process on 64-bit Windows sees "x86" and uses
                    // FoxTool32.dll; any other value, such as "AMD64", selects FoxTool64.dll.
                    _isX86 = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE").ToLower() == "x86" ? 1 : 0;
                }
    
                return _isX86 == 1;
            }
        }

        private static bool IsWin10
        {
            get
            {
                if (_isWin10 == -1)
                {
                    try
                    {
                        // ntdll.dll on Windows 10 and 11 has a file version beginning with "10":
                        // "10.0.19041.1" gives 1, while "6.3.9600.17031" gives 0.
                        _isWin10 = System.Diagnostics.FileVersionInfo.GetVersionInfo(Environment.SystemDirectory + "\\ntdll.dll").FileVersion.StartsWith("10") ? 1 : 0;
                    }
                    catch (Exception)
                    {
                    }
                }
    
                // A failed lookup leaves _isWin10 at -1, which reads as false here.
                return _isWin10 == 1;
            }
        }

        /// <summary>
        /// Loads FoxToolEx64.dll or FoxToolEx86.dll from the application base directory, creates
        /// Com.Evritra.Fox.BtRadioManager and calls its BluetoothEnableRadio method with the
        /// requested state. Any failure, including a missing file, type or method, is logged and
        /// reported as false.
        /// </summary>
        private static bool SetBluetoothState4Win10(bool isEnable)
        {
            var result = false;

            try
            {
                var fileName = "FoxToolEx64.dll";
                // Chooses the helper by pointer size, which is 4 in a 32-bit process, rather than
                // through IsX86.
                if(IntPtr.Size == 4)
                {
                    fileName = "FoxToolEx86.dll";
                }

                // LoadFile needs a full path, so the helper has to sit beside the application
                // binaries.
                var assembly = Assembly.LoadFile(AppDomain.CurrentDomain.BaseDirectory + fileName);
                Type type = assembly.GetType("Com.Evritra.Fox.BtRadioManager");
                var obj = Activator.CreateInstance(type);
                // The invoked method must return a bool; any other return type makes the cast
                // throw, which the catch turns into false.
                result = (bool)type.GetMethod("BluetoothEnableRadio").Invoke(obj, new object[] { isEnable });

            }
            catch (Exception exception)
            {
                Logger.Instance.Error(TAG, exception, "BluetoothEnableRadio", "Error set bluetooth state.");
            }

            return result;
        }

        public static int GetBthAddress(StringBuilder address)
        {
            if (!IsX86)
            {
                return FoxToolInterop.GetBthAddress64(address);
            }

            return FoxToolInterop.GetBthAddress32(address);
        }

        public static int GetPeerBthAddress(IntPtr socketID, StringBuilder address)
        {
            if (!IsX86)
            {
                return FoxToolInterop.GetPeerBthAddress64(socketID, address);
            }
            
            return FoxToolInterop.GetPeerBthAddress32(socketID, address);
        }

        public static int Initialize()
        {
            // Calling Initialize again replaces the stored delegate with a new one before the
            // native side receives it.
            logcallback = LogFromFoxTool;
            if (!IsX86)
            {
                return FoxToolInterop.Initialize64(logcallback);
            }

            return FoxToolInterop.Initialize32(logcallback);
        }

        /// <summary>
        /// The managed array and the caller's length go to the native function unchanged; its
        /// return value comes back as is.
        /// </summary>
        public static int Send(IntPtr socketID, byte[] content, int length)
        {
            if (!IsX86)
            {
                return FoxToolInterop.Send64(socketID, content, length);
            }
            
            return FoxToolInterop.Send32(socketID, content, length);
        }

        public static int Recv(IntPtr socketID, byte[] buffer, int length)
        {
            if (!IsX86)
            {
                return FoxToolInterop.Recv64(socketID, buffer, length);
            }
            
            return FoxToolInterop.Recv32(socketID, buffer, length);
        }

        /// <summary>
        /// socketID is filled with the native socket handle on return.
        /// </summary>
        public static int Connect(ref IntPtr socketID, string address, string serviceGUID)
        {
            if (!IsX86)
            {
                return FoxToolInterop.Connect64(ref socketID, address, serviceGUID);
            }
            
            return FoxToolInterop.Connect32(ref socketID, address, serviceGUID);
        }

        public static int CloseSocket(ref IntPtr socketID)
        {
            if (!IsX86)
            {
                return FoxToolInterop.CloseSocket64(ref socketID);
            }
            
            return FoxToolInterop.CloseSocket32(ref socketID);
        }

        /// <summary>
        /// Listen fills serverEntry with a native server handle that Accept reads to produce
        /// newSocket; CloseServer takes the handle by ref, which lets the native side write back to
        /// it.
        /// </summary>
        public static int Listen(ref IntPtr serverEntry, string serviceGUID)
        {
            if (!IsX86)
            {
                return FoxToolInterop.Listen64(ref serverEntry, serviceGUID);
            }

            return FoxToolInterop.Listen32(ref serverEntry, serviceGUID);
        }

        public static int Accept(IntPtr serverEntry, ref IntPtr newSocket)
        {
            if (!IsX86)
            {
                return FoxToolInterop.Accept64(serverEntry, ref newSocket);
            }

            return FoxToolInterop.Accept32(serverEntry, ref newSocket);
        }

        public static int CloseServer(ref IntPtr serverEntry)
        {
            if (!IsX86)
            {
                return CloseServer64(ref serverEntry);
            }

            return CloseServer32(ref serverEntry);
        }

        public static bool IsBthEnabled()
        {
            if (!IsX86)
            {
                return IsBthEnabled64();
            }

            return IsBthEnabled32();
        }

        /// <summary>
        /// On Windows 10 the helper assembly is used whatever the bitness; otherwise the native
        /// library is used. Returns the native result, 0 on success; a failed helper call gives -1.
        /// </summary>
        public static int SetBluetoothRadioState(bool bState)
        {
            // The Windows 10 check comes first, so IsX86 only matters on older systems.
            if (IsWin10)
            {
                return SetBluetoothState4Win10(bState) ? 0 : -1;
            }
            else if (IsX86)
            {
                return SetBluetoothState32(bState);
            }
            else
            {
                return SetBluetoothState64(bState);
            }
        }

        public static void LogFromFoxTool(string log)
        {
            // Native lines are tagged "Foxtool" with an empty method name and always go out at
            // Info, so they are dropped when the threshold is above Info. They carry no format
            // arguments, so braces in native text are kept as they are. LoadConfig must have run
            // first.
            Logger.Instance.Info("Foxtool", log);
        }
    }
}
