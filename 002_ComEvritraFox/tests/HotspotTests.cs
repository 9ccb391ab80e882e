/*
 * Drives the hotspot feature against a phone process that links over Bluetooth and offers a
 * hotspot with the given name and key; extra flags make it refuse or use a wrong key. Most tests
 * link the phone, take an event mark, post HOTSPOT_COMM_CONNECT and then wait for hotspot events
 * after that mark. Each test destroys its device so that it does not stay in the shared manager.
 */
using System.IO;
using System.Linq;
using Com.Evritra.Fox.Feature.Hotspot;
using Com.Evritra.Fox.Sdk;
using Com.Evritra.Fox.Service;
using Windows.Devices.Radios;
using Xunit;

namespace FoxServiceSdk.Tests
{
    public class HotspotTests
    {
        private static object State()
        {
            // The hotspot's current state as a FoxEvent value.
            return Fox.Manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_STATE);
        }

        /// <summary>
        /// Links the phone and asks for its hotspot; returns the event mark taken before asking.
        /// </summary>
        private static int AskForHotspot(PhoneProcess phone)
        {
            Fox.Connect(phone, new Recorder());
            // The mark is taken after the link is up, so only events from this request are
            // counted.
            int mark = Fox.Events.Mark();
            Fox.Manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_CONNECT, phone.Address);
            return mark;
        }

        [Fact]
        public void ConnectJoinsThePhonesHotspotReportsMobileDataPastTheThresholdAndDisconnects()
        {
            Recorder deviceEvents = new Recorder();
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:02", "HotspotOne", "secret02"))
            {
                FoxDevice device = Fox.Connect(phone, deviceEvents);
                FoxServiceManager manager = Fox.Manager;
                // A threshold of 1000 keeps mobile data events away during the first seconds; it
                // is lowered to 5 further down.
                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_MOBILETHRESHOLD, 1000);
                int mark = Fox.Events.Mark();
                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_CONNECT, phone.Address);

                // Every wait starts from the same mark, so the loop checks that each state was
                // reported, not the order of the states.
                foreach (int state in new[] { FoxEvent.HOTSPOT_EVENT_REQUESTING, FoxEvent.HOTSPOT_EVENT_SCANNING, FoxEvent.HOTSPOT_EVENT_CONNECTING, FoxEvent.HOTSPOT_EVENT_CONNECTED })
                {
                    Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, state, 20);
                }
                Assert.Equal(FoxEvent.HOTSPOT_EVENT_CONNECTED, State());
                Assert.Equal(phone.Address, manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_DEVICE));
                // A hotspot with a key raises no open-hotspot warning, unlike in
                // OpenHotspotIsJoinedWithAWarning.
                Assert.Empty(Fox.Events.Since(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_OPEN_ENCRYPT));

                // The phone's status pushes reach the device; its flow grows 3 a push.
                Assert.Equal(true, deviceEvents.WaitFor(0, Recorder.DEVICE_EVENT, FoxEvent.DEVICE_SUPPORT_HOTSPOT, 10));
                // The name arrives with a status push, so it is polled for up to 5 seconds.
                Assert.True(Fox.WaitUntil(() => device.getHotspotName() == "HotspotOne", 5));
                Assert.True(device.isCellularOpen());
                Assert.True(phone.WaitForLine("hotspot HotspotOne open", 1));
                // Five seconds of pushes at 3 each stay far below 1000, so no mobile data event
                // may appear.
                System.Threading.Thread.Sleep(5000);
                Assert.Empty(Fox.Events.Since(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_MOBILEDATA));

                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_MOBILETHRESHOLD, 5);
                // Once the threshold is 5, the reported flow is at least 5 and a multiple of 3:
                // for example 6 after two pushes, or 9 after three.
                int used = (int)Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_MOBILEDATA, 10);
                Assert.True(used >= 5 && used % 3 == 0, "mobile data used: " + used);

                // A new mark, so only this disconnect's events are matched.
                mark = Fox.Events.Mark();
                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_DISCONNECT);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_DISCONNECTING, 5);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_DISCONNECTED, 10);
                Assert.True(phone.WaitForLine("hotspot HotspotOne closed", 10));
                // The hotspot's file in the air folder, named by its SSID, is gone once it closes.
                Assert.False(File.Exists(Path.Combine(Fox.StateDir, "air", "HotspotOne")));
                manager.destroyDevice(phone.Address);
            }
        }

        [Fact]
        public void RefusalEndsInRequestFailure()
        {
            // With --refuse the request fails before any scan, so no SCANNING event follows.
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:03", "HotspotRefused", "secret03", "--refuse"))
            {
                int mark = AskForHotspot(phone);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_REQUEST_FAILURE, 10);
                Assert.Equal(FoxEvent.HOTSPOT_EVENT_REQUEST_FAILURE, State());
                Assert.Empty(Fox.Events.Since(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_SCANNING));
                Fox.Manager.destroyDevice(phone.Address);
            }
        }

        [Fact]
        public void OpenHotspotIsJoinedWithAWarning()
        {
            // An empty key gives an open hotspot: the warning and CONNECTED are both expected.
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:04", "HotspotOpen", ""))
            {
                int mark = AskForHotspot(phone);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_OPEN_ENCRYPT, 20);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_CONNECTED, 20);
                Fox.Manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_DISCONNECT);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_DISCONNECTED, 10);
                Fox.Manager.destroyDevice(phone.Address);
            }
        }

        [Fact]
        public void WrongKeyEndsInConnectFailureAfterTheConnectTimeout()
        {
            // With --wrong-key the join never completes; the 80-second wait covers the connect
            // timeout, and the phone closes its hotspot afterwards.
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:05", "HotspotWrongKey", "secret05", "--wrong-key"))
            {
                int mark = AskForHotspot(phone);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_CONNECTING, 20);
                Fox.Events.WaitFor(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_CONNECTFAILED, 80);
                Assert.Empty(Fox.Events.Since(mark, FeatureId.HOTSPOT, FoxEvent.HOTSPOT_EVENT_CONNECTED));
                Assert.True(phone.WaitForLine("hotspot HotspotWrongKey closed", 10));
                Fox.Manager.destroyDevice(phone.Address);
            }
        }

        [Fact]
        public void ConnectFailsWhileTheWifiRadioIsOff()
        {
            // Throws if the machine has no WiFi radio.
            Radio wifi = Radio.GetRadiosAsync().Result.First(r => r.Kind == RadioKind.WiFi);
            FoxServiceManager manager = Fox.Started();
            manager.createDevice("AA:BB:CC:DD:EE:06");
            wifi.SetStateAsync(RadioState.Off).Wait();
            try
            {
                // With WiFi off the connect command fails at once; the finally block turns the
                // radio back on and removes the device even if the assertion fails.
                Assert.Equal(ErrorCode.WIFI_NOT_ENABLED, Fox.ErrorOf(() => manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_CONNECT, "AA:BB:CC:DD:EE:06")));
            }
            finally
            {
                wifi.SetStateAsync(RadioState.On).Wait();
                manager.destroyDevice("AA:BB:CC:DD:EE:06");
            }
        }

        [Fact]
        public void DisconnectBeforeAnyConnectIsRefused()
        {
            // A fresh feature on the running service: the service's own one may have connected already.
            HotspotFeature feature = new HotspotFeature();
            // The feature is started on the running manager and stopped in finally, even when the
            // assertion fails.
            feature.start((FoxServiceManagerImpl)Fox.Started());
            try
            {
                // Disconnect with no hotspot ever opened gives HOTSPOT_NOT_OPEN.
                Assert.Equal(ErrorCode.HOTSPOT_NOT_OPEN, Fox.ErrorOf(() => feature.onUserAction(FoxType.HOTSPOT_COMM_DISCONNECT)));
            }
            finally
            {
                feature.stop();
            }
        }
    }
}
