/*
 * Checks the handoff feature in both directions. An HTTP request on the handoff port reaches the
 * phone's link as a type 9 message to appId 2 with its type, cmd and url in JSON. Text typed on
 * the phone comes back as DEVICE_EVENT_WEBURL carrying the url, and "close" comes back as
 * DEVICE_EVENT_WEBCLOSED with no parameter.
 */
using System.Net;
using Com.Evritra.Fox.Sdk;
using Xunit;

namespace FoxServiceSdk.Tests
{
    public class HandoffTests
    {
        [Fact]
        public void LinksGoFromTheHandoffPortToThePhonesAndBack()
        {
            Recorder deviceEvents = new Recorder();
            using (PhoneProcess phone = new PhoneProcess("AA:BB:CC:DD:EE:07", "HandoffHotspot", "secret07"))
            {
                Fox.Connect(phone, deviceEvents);
                using (WebClient client = new WebClient())
                {
                    client.DownloadString("http://localhost:62341/?url=http%3A%2F%2Fexample.org%2Fpc&cmd=1");
                }
                Assert.True(phone.WaitForLine("appId=2 type=9 content={\"type\":1,\"cmd\":1,\"url\":\"http://example.org/pc\"", 10));

                phone.Type("http://example.org/phone");
                Assert.Equal("http://example.org/phone", deviceEvents.WaitFor(0, Recorder.DEVICE_EVENT, FoxEvent.DEVICE_EVENT_WEBURL, 10));
                phone.Type("close");
                Assert.Null(deviceEvents.WaitFor(0, Recorder.DEVICE_EVENT, FoxEvent.DEVICE_EVENT_WEBCLOSED, 10));
                Fox.Manager.destroyDevice(phone.Address);
            }
        }
    }
}
