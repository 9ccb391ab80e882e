using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Com.Evritra.Fox.Sdk;
using Xunit;

namespace FoxServiceSdk.Tests
{
    /// <summary>
    /// The one service manager of the test process, over a fresh stand-in state folder, with a
    /// listener that records every service event.
    /// </summary>
    internal static class Fox
    {
        /// <summary>
        /// A new GUID-named folder for each test process, so radio states or networks left by an
        /// earlier run are not seen.
        /// </summary>
        public static readonly string StateDir = Path.Combine(Path.GetTempPath(), "fox-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Registered once on the manager and shared by all tests; it is never cleared, so readers
        /// must use marks.
        /// </summary>
        public static readonly Recorder Events = new Recorder();
        public static readonly FoxServiceManager Manager;

        static Fox()
        {
            Environment.SetEnvironmentVariable("STUBS_STATE_DIR", StateDir);
            FoxServiceFactory.setLogFolder(StateDir);
            Manager = FoxServiceFactory.getFoxServiceManager();
            Manager.addListener(Events);
        }

        public static FoxServiceManager Started()
        {
            Manager.start();
            return Manager;
        }

        /// <summary>
        /// Fails the test unless the action throws exactly FoxException, since xUnit's
        /// Assert.Throws rejects derived types, and returns its error code.
        /// </summary>
        public static int ErrorOf(Action action)
        {
            return Assert.Throws<FoxException>(action).ErrorCode;
        }

        /// <summary>
        /// The condition is checked before any sleep, so a true condition returns at once;
        /// otherwise it polls every 100 ms and gives false after the deadline, so 20 seconds means
        /// about 200 polls.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Starts a phone stand-in and the service, creates the phone's device and waits for the link.
        /// </summary>
        public static FoxDevice Connect(PhoneProcess phone, Recorder deviceEvents)
        {
            // The listener is added only after createDevice, so a state event raised before this
            // line is not recorded; the wait below polls isConnected instead.
            FoxDevice device = Started().createDevice(phone.Address);
            device.addListener(deviceEvents);
            Assert.True(WaitUntil(device.isConnected, 20), "the phone did not connect");
            return device;
        }
    }

    /// <summary>
    /// Records service and device events as (source, event, parameter).
    /// </summary>
    internal class Recorder : FoxServiceListener, FoxDeviceListener
    {
        /// <summary>
        /// Item1 is a feature id for service events or STATE, MESSAGE or DEVICE_EVENT for device
        /// events; every access locks the list.
        /// </summary>
        private readonly List<Tuple<int, int, object>> _events = new List<Tuple<int, int, object>>();

        public void onFoxServiceEvent(int featureId, int eventType, object parameter)
        {
            Add(featureId, eventType, parameter);
        }

        public void onStateChanged(FoxDevice sender, int connected)
        {
            Add(STATE, connected, null);
        }

        public void onMessage(FoxDevice sender, int type, byte[] msg)
        {
            Add(MESSAGE, type, msg);
        }

        public void onDeviceEvent(FoxDevice sender, int eventType, object parameter)
        {
            Add(DEVICE_EVENT, eventType, parameter);
        }

        public const int STATE = 0;
        public const int MESSAGE = -1;
        public const int DEVICE_EVENT = -2;

        /// <summary>
        /// A mark is the current count; Since skips that many, so a mark of 5 looks only at events
        /// from index 5 on.
        /// </summary>
        public int Mark()
        {
            lock (_events)
            {
                return _events.Count;
            }
        }

        public List<Tuple<int, int, object>> Since(int mark, int source, int type)
        {
            lock (_events)
            {
                // ToList copies the matches inside the lock, so callers can read them while events
                // keep arriving.
                return _events.Skip(mark).Where(e => e.Item1 == source && e.Item2 == type).ToList();
            }
        }

        /// <summary>
        /// The parameter of the first such event after the mark; fails the test when none comes.
        /// </summary>
        public object WaitFor(int mark, int source, int type, int seconds)
        {
            Assert.True(Fox.WaitUntil(() => Since(mark, source, type).Count > 0, seconds), string.Format("no event {0}/{1}", source, type));
            // With several matches it gives the earliest one after the mark.
            return Since(mark, source, type)[0].Item3;
        }

        private void Add(int source, int type, object parameter)
        {
            lock (_events)
            {
                _events.Add(Tuple.Create(source, type, parameter));
            }
        }
    }

    /// <summary>
    /// The phone stand-in (Phone.exe) in its own process, with the lines it prints.
    /// </summary>
    internal class PhoneProcess : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public PhoneProcess(string address, string ssid, string key, params string[] options)
        {
            Address = address;
            string phone = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Phone.exe");
            // The key is quoted, so an empty key still arrives as its own argument; the SSID is
            // not quoted and must hold no spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} {2} \"{3}\" {4}", phone, address, ssid, key, string.Join(" ", options)))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["STUBS_STATE_DIR"] = Fox.StateDir;
            _process = Process.Start(info);
            _process.OutputDataReceived += (sender, e) =>
            {
                lock (_lines)
                {
                    // Data is null once the output ends; it is stored as an empty line.
                    _lines.Add(e.Data ?? "");
                }
            };
            _process.BeginOutputReadLine();
            // The constructor blocks until the phone prints its listening line.
            Assert.True(WaitForLine("listening", 20), "the phone stand-in did not start");
        }

        public string Address { get; private set; }

        /// <summary>
        /// Searches every line printed so far, including lines from before this call.
        /// </summary>
        public bool WaitForLine(string text, int seconds)
        {
            return Fox.WaitUntil(() => { lock (_lines) { return _lines.Any(l => l.Contains(text)); } }, seconds);
        }

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            // Flushed so the phone reads the line at once; each line is pushed as a URL, and
            // "close" closes the share.
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // A phone that has exited is left alone; otherwise it is killed and awaited.
            if (!_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
