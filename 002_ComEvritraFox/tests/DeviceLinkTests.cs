using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Com.Evritra.Fox.Sdk;
using Xunit;

namespace FoxServiceSdk.Tests
{
    public class DeviceLinkTests
    {
        [Fact]
        public void CreatedDeviceConnectsExchangesMessagesAndReportsTheLinkClosing()
        {
            Recorder deviceEvents = new Recorder();
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:01", "LinkHotspot", "secret01"))
            {
                FoxDevice device = Fox.Connect(phone, deviceEvents);
                Assert.Single(deviceEvents.Since(0, Recorder.STATE, FoxDevice.STATUS_CONNECTED));

                // The phone stand-in sends each device message back.
                Assert.Equal(ErrorCode.SUCCESS, device.postMessage(42, Encoding.UTF8.GetBytes("ping")));
                Assert.True(phone.WaitForLine("appId=1024 type=42 content=ping", 10));
                Assert.Equal("ping", Encoding.UTF8.GetString((byte[])deviceEvents.WaitFor(0, Recorder.MESSAGE, 42, 10)));

                // Heartbeats keep the link over several tick passes.
                Assert.True(phone.WaitForLine("appId=1 type=2", 20));
                Assert.True(device.isConnected());

                int mark = deviceEvents.Mark();
                phone.Dispose();
                deviceEvents.WaitFor(mark, Recorder.STATE, FoxDevice.STATUS_DISCONNECTED, 10);
                Assert.False(device.isConnected());
            }

            // The device stays, so a later pass links again once the phone is back.
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:01", "LinkHotspot", "secret01"))
            {
                Assert.True(Fox.WaitUntil(() => Fox.Manager.getDevices().Single(d => d.getMacAddress() == phone.Address).isConnected(), 20));
                Fox.Manager.destroyDevice(phone.Address);
                Assert.True(phone.WaitForLine("link closed", 10));
            }
        }

        [Fact]
        public void IncomingLinkIsTakenOnlyForACreatedDeviceAndClosedWhenSilent()
        {
            FoxServiceManager manager = Fox.Started();
            Recorder deviceEvents = new Recorder();
            FoxDevice device = manager.createDevice("AA:BB:CC:DD:EE:09");
            device.addListener(deviceEvents);

            using (NetworkStream unknown = ConnectToService("AABBCCDDEE08"))
            {
                Assert.Equal(0, unknown.Read(new byte[12], 0, 12));
            }

            using (NetworkStream link = ConnectToService("AABBCCDDEE09"))
            {
                // PLATFORM_AGREE_CONNECT: type 1 for the platform, no content.
                byte[] header = new byte[12];
                Assert.Equal(12, link.Read(header, 0, 12));
                Assert.Equal(new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 0 }, header);
                deviceEvents.WaitFor(0, Recorder.STATE, FoxDevice.STATUS_CONNECTED, 5);

                // This end never answers, so the link is closed after the next passes.
                deviceEvents.WaitFor(0, Recorder.STATE, FoxDevice.STATUS_DISCONNECTED, 25);
            }
            manager.destroyDevice("AA:BB:CC:DD:EE:09");
        }

        /// <summary>
        /// A peer's side of the FoxTool stand-in's link: the service's port from the state folder,
        /// then this peer's address.
        /// </summary>
        private static NetworkStream ConnectToService(string peerAddress)
        {
            string port = File.ReadAllText(Path.Combine(Fox.StateDir, "bluetooth", "001122334455")).Split(' ')[0];
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, int.Parse(port));
            client.ReceiveTimeout = 10000;
            NetworkStream stream = client.GetStream();
            stream.Write(Encoding.ASCII.GetBytes(peerAddress), 0, 12);
            return stream;
        }
    }
}
