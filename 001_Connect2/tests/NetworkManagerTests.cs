/*
 * Tests that NetworkManager finds a wireless adapter and raises NetworkConnectionStatusChanged
 * with the SSID and ACM code when a separate WlanClient on the first adapter connects to a network
 * and then disconnects. The events are gathered in a BlockingCollection so the test thread can
 * wait up to five seconds for each one in turn.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using Connect2.Network;
using ManagedWiFi;
using ManagedWiFi.Wlan;
using Xunit;

namespace Connect2.Tests
{
    public class NetworkManagerTests
    {
        /// <summary>
        /// Profile XML for the network Office with WPA2PSK and the same key that is written to the
        /// state file below.
        /// </summary>
        private const string Profile = "<?xml version=\"1.0\"?><WLANProfile xmlns=\"http://www.microsoft.com/networking/WLAN/profile/v1\"><name>Office</name><SSIDConfig><SSID><name>Office</name></SSID></SSIDConfig><MSM><security><authEncryption><authentication>WPA2PSK</authentication></authEncryption><sharedKey><keyMaterial>officekey</keyMaterial></sharedKey></security></MSM></WLANProfile>";

        [Fact]
        public void FindsTheWirelessAdapterAndReportsItsConnections()
        {
            // A unique directory per run keeps state from earlier runs apart; the variable is set
            // before NetworkManager.Instance is first used in this test.
            string state = Path.Combine(Path.GetTempPath(), "connect2-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("STUBS_STATE_DIR", state);
            Directory.CreateDirectory(Path.Combine(state, "air"));
            // Writes a file named after the SSID with two lines, an authentication value and the
            // key, matching the key in Profile.
            File.WriteAllLines(Path.Combine(state, "air", "Office"), new[] { "RSNA_PSK", "officekey" });

            NetworkManager manager = NetworkManager.Instance;
            Assert.True(manager.HasWirelessAdapter);
            BlockingCollection<Tuple<string, WlanNotificationCodeAcm>> changes = new BlockingCollection<Tuple<string, WlanNotificationCodeAcm>>();
            manager.NetworkConnectionStatusChanged += (ssid, code) => changes.Add(Tuple.Create(ssid, code));

            // Another client of the same adapter joins the network; every client hears of it.
            WlanClient.WlanInterface adapter = new WlanClient().Interfaces[0];
            adapter.SetProfile(Profile);
            adapter.Connect("Office");
            Tuple<string, WlanNotificationCodeAcm> change;
            // TryTake waits at most 5000 ms; false means no event arrived and fails the test.
            Assert.True(changes.TryTake(out change, 5000));
            // Tuple equality compares both items, so the SSID and the code must both match.
            Assert.Equal(Tuple.Create("Office", WlanNotificationCodeAcm.ConnectionComplete), change);

            adapter.Disconnect();
            Assert.True(changes.TryTake(out change, 5000));
            Assert.Equal(Tuple.Create("Office", WlanNotificationCodeAcm.Disconnected), change);
        }
    }
}
