/*
 * Tests the manager's start, stop, feature, listener, device and log rules against the shared
 * Fox.Manager. A test that stops the service starts it again before it ends, so the next test
 * finds it running. Events are read through Fox.Events: Mark takes a position, and Since or
 * WaitFor look only at events recorded after it. The handoff feature is probed over HTTP on its
 * port, and the Bluetooth listener is checked through its file in the state folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Sdk;
using Windows.Devices.Radios;
using Xunit;

namespace FoxServiceSdk.Tests
{
    public class FoxServiceManagerTests
    {
        /// <summary>
        /// The port where the handoff feature answers HTTP;
        /// FeatureThatFailsToStartIsDisabledAndReported binds it first so that the feature cannot
        /// start.
        /// </summary>
        private const int HANDOFF_PORT = 62341;

        /// <summary>
        /// Returns 200 when the request succeeds and the status code of an HTTP error reply. It
        /// returns 0 when no HTTP reply arrives, so 0 means nothing is answering on the port.
        /// </summary>
        private static int HandoffPortStatus(string query)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadString("http://localhost:" + HANDOFF_PORT + "/" + query);
                    return 200;
                }
            }
            catch (WebException e)
            {
                HttpWebResponse response = e.Response as HttpWebResponse;
                return response == null ? 0 : (int)response.StatusCode;
            }
        }

        private static void SetBluetoothRadio(RadioState state)
        {
            // Blocks on the async radio calls; First throws if the machine has no Bluetooth radio.
            Radio.GetRadiosAsync().Result.First(r => r.Kind == RadioKind.Bluetooth).SetStateAsync(state).Wait();
        }

        [Fact]
        public void StartListensStartsBothFeaturesAndStopUndoesIt()
        {
            FoxServiceManager manager = Fox.Manager;
            // Stopping first makes start() run from scratch, and the mark is taken after stop so
            // that events from the start are counted.
            manager.stop();
            int mark = Fox.Events.Mark();
            manager.start();

            Assert.True(manager.isStarted());
            Assert.Equal("00:11:22:33:44:55", manager.getLocalBtMac());
            // While listening, the service keeps a file named by the local MAC without colons;
            // stop removes it.
            Assert.True(File.Exists(Path.Combine(Fox.StateDir, "bluetooth", "001122334455")));
            Assert.True(manager.isFeatureEnabled(FeatureId.HOTSPOT));
            Assert.True(manager.isFeatureEnabled(FeatureId.HANDOFF));
            // A query with url and cmd gets 200, and one without url gets 400.
            Assert.Equal(200, HandoffPortStatus("?url=http%3A%2F%2Fexample.org&cmd=1"));
            Assert.Equal(400, HandoffPortStatus("?cmd=1"));
            // Before any connect, the hotspot state reads as disconnected.
            Assert.Equal(FoxEvent.HOTSPOT_EVENT_DISCONNECTED, manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_STATE));

            // The tick thread reports the radio on its first pass, then each change.
            Assert.Equal(true, Fox.Events.WaitFor(mark, FeatureId.PLATFORM, FoxEvent.PLATFORM_BLUETOOTH_STATUS, 10));
            // A new mark, so the earlier true report cannot satisfy the wait for false.
            mark = Fox.Events.Mark();
            SetBluetoothRadio(RadioState.Off);
            Assert.False(manager.isBluetoothEnabled());
            Assert.Equal(false, Fox.Events.WaitFor(mark, FeatureId.PLATFORM, FoxEvent.PLATFORM_BLUETOOTH_STATUS, 10));
            SetBluetoothRadio(RadioState.On);
            Assert.True(manager.isBluetoothEnabled());
            // The manager cannot switch the radio itself; it only reads the radio's state.
            Assert.Throws<NotSupportedException>(() => manager.enableBluetooth(true));

            manager.stop();
            Assert.False(manager.isStarted());
            Assert.False(File.Exists(Path.Combine(Fox.StateDir, "bluetooth", "001122334455")));
            // 0 here means the handoff port no longer answers after stop.
            Assert.Equal(0, HandoffPortStatus("?url=x&cmd=1"));
            manager.start();
            Assert.True(manager.isStarted());
        }

        [Fact]
        public void CallsThatNeedTheServiceFailWhileItIsStopped()
        {
            FoxServiceManager manager = Fox.Manager;
            manager.stop();
            Assert.Equal(ErrorCode.SERVICE_NOT_START, Fox.ErrorOf(() => manager.createDevice("00:0b:4f:04:7e:9d")));
            Assert.Equal(ErrorCode.SERVICE_NOT_START, Fox.ErrorOf(() => manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_MOBILETHRESHOLD, 5)));
            Assert.Equal(ErrorCode.SERVICE_NOT_START, Fox.ErrorOf(() => manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_STATE)));
            manager.start();
        }

        [Fact]
        public void FeatureThatFailsToStartIsDisabledAndReported()
        {
            FoxServiceManager manager = Fox.Manager;
            manager.stop();
            // Holding the loopback port makes the handoff feature fail while start() runs.
            TcpListener taken = new TcpListener(IPAddress.Loopback, HANDOFF_PORT);
            taken.Start();
            int mark = Fox.Events.Mark();
            try
            {
                manager.start();
            }
            finally
            {
                // The port is released even if start throws, so the enable later in the test can
                // bind it.
                taken.Stop();
            }
            // The start-failure event carries the failing feature's id; the one-second wait means
            // it must be raised during start().
            Assert.Equal(FeatureId.HANDOFF, Fox.Events.WaitFor(mark, FeatureId.PLATFORM, FoxEvent.PLATFORM_FEATURE_STARTFAILED, 1));
            Assert.False(manager.isFeatureEnabled(FeatureId.HANDOFF));
            // One feature failing leaves the other one running.
            Assert.True(manager.isFeatureEnabled(FeatureId.HOTSPOT));

            // Enabling the feature again starts it now that the port is free.
            manager.enableFeature(FeatureId.HANDOFF, true);
            Assert.True(manager.isFeatureEnabled(FeatureId.HANDOFF));
            Assert.Equal(200, HandoffPortStatus("?url=x&cmd=1"));
        }

        [Fact]
        public void FeatureRulesOfEnableCommandAndQuery()
        {
            FoxServiceManager manager = Fox.Started();
            // With the unknown feature id 64, isFeatureEnabled, enableFeature and queryState give
            // INVALID_PARAMETER, but postCommand gives FEATURE_NOT_START.
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.isFeatureEnabled(64)));
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.enableFeature(64, true)));
            Assert.Equal(ErrorCode.FEATURE_NOT_START, Fox.ErrorOf(() => manager.postCommand(64, 1)));
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.queryState(64, 1)));
            // A running handoff feature rejects command type 1 as INVALID_PARAMETER.
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.postCommand(FeatureId.HANDOFF, 1)));
            // A mobile data threshold of 0 is rejected; 7 is accepted and read back through
            // queryState.
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_MOBILETHRESHOLD, 0)));

            manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_MOBILETHRESHOLD, 7);
            Assert.Equal(7, manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_MOBILETHRESHOLD));

            manager.enableFeature(FeatureId.HANDOFF, false);
            Assert.False(manager.isFeatureEnabled(FeatureId.HANDOFF));
            // Disabling the feature closes its port; commands then get FEATURE_NOT_START instead
            // of a check of their parameters.
            Assert.Equal(0, HandoffPortStatus("?url=x&cmd=1"));
            Assert.Equal(ErrorCode.FEATURE_NOT_START, Fox.ErrorOf(() => manager.postCommand(FeatureId.HANDOFF, 1)));
            manager.enableFeature(FeatureId.HANDOFF, true);
            Assert.True(manager.isFeatureEnabled(FeatureId.HANDOFF));
            Assert.Equal(200, HandoffPortStatus("?url=x&cmd=1"));
        }

        [Fact]
        public void ListenerRules()
        {
            FoxServiceManager manager = Fox.Started();
            // A null listener and removing a listener that was never added both give
            // INVALID_PARAMETER.
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.addListener(null)));
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.removeListener(new Recorder())));

            Recorder twice = new Recorder();
            manager.addListener(twice);
            // Adding the same listener twice registers it once, so it sees exactly one created
            // event and one destroyed event.
            manager.addListener(twice);
            int handled = 0;
            // The FoxServiceEventHandler event fires alongside the listeners: the first create and
            // destroy count 2, and the second pair, after -=, counts nothing.
            Action<int, int, object> handler = (feature, type, parameter) => handled++;
            manager.FoxServiceEventHandler += handler;
            manager.destroyDevice(manager.createDevice("00:0B:4F:04:7E:01").getMacAddress());
            manager.removeListener(twice);
            manager.FoxServiceEventHandler -= handler;
            manager.destroyDevice(manager.createDevice("00:0B:4F:04:7E:01").getMacAddress());

            Assert.Single(twice.Since(0, FeatureId.PLATFORM, FoxEvent.PLATFORM_DEVICE_CREATED));
            Assert.Single(twice.Since(0, FeatureId.PLATFORM, FoxEvent.PLATFORM_DEVICE_DESTROYED));
            Assert.Equal(2, handled);
        }

        [Fact]
        public void DeviceRules()
        {
            FoxServiceManager manager = Fox.Started();
            // A MAC must be colon-separated: dashes or bare hex give INVALID_PARAMETER, while a
            // well-formed unknown MAC gives DEVICE_NOT_EXIST.
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.createDevice("00-0b-4f-04-7e-9d")));
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.destroyDevice("000b4f047e9d")));
            Assert.Equal(ErrorCode.DEVICE_NOT_EXIST, Fox.ErrorOf(() => manager.destroyDevice("00:0b:4f:04:7e:02")));

            int mark = Fox.Events.Mark();
            FoxDevice device = manager.createDevice("00:0b:4f:04:7e:02");
            // Creating the same MAC again returns the same object and raises no second created
            // event.
            Assert.Same(device, manager.createDevice("00:0b:4f:04:7e:02"));
            Assert.Single(Fox.Events.Since(mark, FeatureId.PLATFORM, FoxEvent.PLATFORM_DEVICE_CREATED));
            Assert.Contains(device, manager.getDevices());
            Assert.False(device.isConnected());
            // postMessage reports a missing link as a return code instead of throwing.
            Assert.Equal(ErrorCode.DEVICE_NOT_CONNECTED, device.postMessage(1, new byte[] { 1 }));
            // A hotspot connect to a created but unlinked device gives DEVICE_NOT_CONNECTED; to a
            // MAC that was never created it gives INVALID_PARAMETER.
            Assert.Equal(ErrorCode.DEVICE_NOT_CONNECTED, Fox.ErrorOf(() => manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_CONNECT, "00:0b:4f:04:7e:02")));
            Assert.Equal(ErrorCode.INVALID_PARAMETER, Fox.ErrorOf(() => manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_CONNECT, "00:0b:4f:04:7e:03")));

            manager.destroyDevice("00:0b:4f:04:7e:02");
            // The destroyed event carries the device object itself.
            Assert.Same(device, Fox.Events.WaitFor(mark, FeatureId.PLATFORM, FoxEvent.PLATFORM_DEVICE_DESTROYED, 1));
            Assert.DoesNotContain(device, manager.getDevices());
        }

        [Fact]
        public void LogIsWrittenAndTheLogLevelCommandSetsItsThreshold()
        {
            FoxServiceManager manager = Fox.Started();
            // Exactly one log file must exist anywhere under the state folder, or Single throws.
            string log = Directory.GetFiles(Fox.StateDir, "FoxServiceSdk.log", SearchOption.AllDirectories).Single();

            // At DEBUG, each getDevices call writes a line containing "::getDevices".
            manager.postCommand(FeatureId.PLATFORM, FoxType.PLATFORM_COMM_LOGLEVEL, (int)LogLevel.DEBUG);
            manager.getDevices();
            int debugLines = ReadLog(log).Split('\n').Count(l => l.Contains("::getDevices"));
            Assert.True(debugLines > 0);

            // At ERROR the next getDevices adds no such line, so the count stays the same; the
            // level is then set back to INFO.
            manager.postCommand(FeatureId.PLATFORM, FoxType.PLATFORM_COMM_LOGLEVEL, (int)LogLevel.ERROR);
            manager.getDevices();
            manager.postCommand(FeatureId.PLATFORM, FoxType.PLATFORM_COMM_LOGLEVEL, (int)LogLevel.INFO);
            Assert.Equal(debugLines, ReadLog(log).Split('\n').Count(l => l.Contains("::getDevices")));
        }

        private static string ReadLog(string path)
        {
            // FileShare.ReadWrite lets the file open even while another handle holds it open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
