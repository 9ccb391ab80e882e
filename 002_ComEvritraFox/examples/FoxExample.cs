/*
 * Runs the SDK through a sample sequence from the command line: start the service manager, create
 * a device for a phone address, wait for it to connect, send it a message, set the mobile
 * threshold and ask the hotspot feature to connect, wait for the connected state, hold for some
 * seconds, then disconnect, destroy the device and stop. Each wait polls every 200 ms until a
 * deadline. The Program instance is registered as both service and device listener, and each of
 * its callbacks only prints to the console.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Com.Evritra.Fox.Sdk;

namespace FoxExample
{
    /// <summary>
    /// A caller's part, over the public API only. Usage: FoxExample.exe [phone address] [seconds]:
    /// starts the service, links to the phone, sends it a message, joins its hotspot, watches
    /// mobile data for the given seconds (20 by default), then disconnects and stops.
    /// </summary>
    internal class Program : FoxServiceListener, FoxDeviceListener
    {
        private static void Main(string[] args)
        {
            // Without arguments a fixed default address and 20 seconds are used; int.Parse throws
            // on a non-numeric second argument.
            string phone = args.Length > 0 ? args[0] : "AA:BB:CC:DD:EE:01";
            int seconds = args.Length > 1 ? int.Parse(args[1]) : 20;
            Program example = new Program();

            FoxServiceFactory.setLogFolder(Path.Combine(Path.GetTempPath(), "FoxExample"));
            FoxServiceManager manager = FoxServiceFactory.getFoxServiceManager();
            manager.addListener(example);
            manager.start();
            Console.WriteLine("started, local Bluetooth address {0}", manager.getLocalBtMac());

            FoxDevice device = manager.createDevice(phone);
            device.addListener(example);
            // Thirty-second limit; on a timeout the hotspot steps are skipped, but the device is
            // still destroyed and the manager stopped.
            if (!WaitFor(() => device.isConnected(), 30))
            {
                Console.WriteLine("the phone {0} did not connect", phone);
            }
            else
            {
                device.postMessage(1, Encoding.UTF8.GetBytes("hello phone"));
                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_MOBILETHRESHOLD, 5);
                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_CONNECT, phone);
                // The result of this wait is not checked, so the hold below runs even when the
                // connected state is not seen within 60 seconds.
                WaitFor(() => (int)manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_STATE) == FoxEvent.HOTSPOT_EVENT_CONNECTED, 60);
                // seconds * 1000 gives milliseconds; the default 20 gives a 20000 ms hold.
                Thread.Sleep(seconds * 1000);
                manager.postCommand(FeatureId.HOTSPOT, FoxType.HOTSPOT_COMM_DISCONNECT);
                WaitFor(() => (int)manager.queryState(FeatureId.HOTSPOT, FoxType.HOTSPOT_QUERY_STATE) == FoxEvent.HOTSPOT_EVENT_DISCONNECTED, 30);
            }

            manager.destroyDevice(phone);
            manager.stop();
            Console.WriteLine("stopped");
        }

        private static bool WaitFor(Func<bool> condition, int seconds)
        {
            // The condition is checked before the deadline, so it runs at least once and a true
            // result at any check wins. For example, 30 seconds at 200 ms steps gives about 150
            // checks.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(200);
            }
            return true;
        }

        public void onFoxServiceEvent(int featureId, int eventType, object parameter)
        {
            Console.WriteLine("service event: feature {0}, event {1}, {2}", featureId, eventType, parameter);
        }

        public void onStateChanged(FoxDevice sender, int connected)
        {
            // connected is compared with STATUS_CONNECTED; any other value prints disconnected.
            Console.WriteLine("device {0}: {1}", sender.getMacAddress(), connected == FoxDevice.STATUS_CONNECTED ? "connected" : "disconnected");
        }

        public void onMessage(FoxDevice sender, int type, byte[] msg)
        {
            // Decodes the payload as UTF-8, the same encoding the outgoing message was made with
            // in Main.
            Console.WriteLine("device {0}: message {1} \"{2}\"", sender.getMacAddress(), type, Encoding.UTF8.GetString(msg));
        }

        public void onDeviceEvent(FoxDevice sender, int eventType, object parameter)
        {
            Console.WriteLine("device {0}: event {1}, {2}", sender.getMacAddress(), eventType, parameter);
        }
    }
}
