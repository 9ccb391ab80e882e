// Stand-in for the phone on the other end of the Bluetooth link, which runs the Fox service: a
// console program over the SDK's own Message and socket classes and the FoxTool stand-in.
// Usage: Phone.exe <bluetooth address> <hotspot ssid> <hotspot key> [--refuse] [--wrong-key]
// An empty key opens an open hotspot. --refuse refuses every hotspot request; --wrong-key teaches
// the PC a key that is not the hotspot's. It prints every message it gets, echoes device
// messages, answers heartbeats, opens its hotspot (a network in the Wi-Fi stand-in's air) on
// request and pushes its status while it is open, and pushes each URL typed on its standard
// input to the PC (the line "close" closes the share).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Listener;
using Com.Evritra.Fox.Network;
using Com.Evritra.Fox.Sdk;
using Com.Evritra.Fox.Service;
using Com.Evritra.Fox.Socket;
using Stubs;

namespace Phone
{
    internal class Program : FoxSocketListener, FoxSocketMsgListener
    {
        private const string MESSAGER_UUID = "{5AB34D14-8A46-4E95-A7E6-4A8EDA324905}";
        private const int PLATFORM_AGREE_CONNECT = 1;
        private const int PLATFORM_REQUEST_HEARTBEAT = 2;
        private const int PLATFORM_RESPONSE_HEARTBEAT = 3;
        private const int PUSH_INTERVAL = 2000;

        private readonly List<FoxSocket> _links = new List<FoxSocket>();
        private readonly string _ssid;
        private readonly string _key;
        private readonly bool _refuse;
        private readonly bool _wrongKey;
        private int _flow = 0;
        private volatile bool _hotspotOpen = false;

        private Program(string[] args)
        {
            _ssid = args[1];
            _key = args[2];
            _refuse = Array.IndexOf(args, "--refuse") > 0;
            _wrongKey = Array.IndexOf(args, "--wrong-key") > 0;
        }

        private static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: Phone.exe <bluetooth address> <hotspot ssid> <hotspot key> [--refuse] [--wrong-key]");
                return;
            }
            Environment.SetEnvironmentVariable("STUBS_BT_ADDRESS", args[0]);
            Utility.LOGFOLDER = StubState.Folder("phone-" + args[0].Replace(":", ""));
            Logger.Instance.LoadConfig("Phone.log", "PhoneLog");

            Program phone = new Program(args);
            BluetoothServer server = new BluetoothServer(MESSAGER_UUID);
            server.setNewSocketListener(phone);
            server.startlisten();
            new Thread(phone.PushProc) { IsBackground = true }.Start();
            Console.WriteLine("phone {0} listening", args[0]);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                WebUrlInfo info = new WebUrlInfo { type = FoxCode.HandoffType.URL, url = line == "close" ? "" : line, name = "" };
                info.cmd = line == "close" ? FoxCode.HandoffMessageControl.HANDFOFF_CLOSE : FoxCode.HandoffMessageControl.HANDFOFF_OPEN;
                phone.Broadcast(FeatureId.HANDOFF, FoxCode.HandoffMessage.MSG_PUSH_HAND_OFF_URL, info);
            }
            phone.CloseHotspot();
            server.close();
        }

        public void onNewSocket(FoxSocket socket)
        {
            Console.WriteLine("link from {0}", socket.getAddress());
            lock (_links)
            {
                _links.Add(socket);
            }
            socket.setMessageListener(this);
            socket.startReadWriteThreads();
            socket.queueMessage(new Message(PLATFORM_AGREE_CONNECT, FeatureId.PLATFORM, null));
        }

        public void onMessage(FoxSocket sender, Message msg)
        {
            Console.WriteLine("message appId={0} type={1} content={2}", msg.AppId, msg.Type, Encoding.UTF8.GetString(msg.Content));
            if (msg.AppId == FeatureId.PLATFORM && msg.Type == PLATFORM_REQUEST_HEARTBEAT)
            {
                sender.queueMessage(new Message(PLATFORM_RESPONSE_HEARTBEAT, FeatureId.PLATFORM, null));
            }
            else if (msg.AppId == FoxDeviceImpl.getId())
            {
                sender.queueMessage(new Message(msg.Type, msg.AppId, msg.Content));
            }
            else if (msg.AppId == FeatureId.HOTSPOT && msg.Type == FoxCode.HotspotMessage.MSG_ASK_HOTSPOT)
            {
                if (!_refuse)
                {
                    OpenHotspot();
                }
                WlanInfo info = new WlanInfo { ssid = _ssid, pwd = _wrongKey ? _key + "-wrong" : _key, cmd = _refuse ? 1 : 0, flow = _flow };
                sender.queueMessage(new Message(FoxCode.HotspotMessage.MSG_TEACH_HOTSPOT, FeatureId.HOTSPOT, JsonSerializer.SerializeObject(info)));
            }
            else if (msg.AppId == FeatureId.HOTSPOT && msg.Type == FoxCode.HotspotMessage.MSG_CLOSE_HOTSPOT)
            {
                CloseHotspot();
            }
        }

        public void onClose(FoxSocket sender)
        {
            Console.WriteLine("link closed {0}", sender.getAddress());
            lock (_links)
            {
                _links.Remove(sender);
            }
        }

        public void onSendMsgFailed(FoxSocket sender, Message msg)
        {
            Console.WriteLine("send failed to {0}", sender.getAddress());
        }

        /// <summary>
        /// Puts the hotspot into the air: its authentication and key, as the Wi-Fi stand-in reads them.
        /// </summary>
        private void OpenHotspot()
        {
            string auth = _key.Length == 0 ? "IEEE80211_Open" : "RSNA_PSK";
            File.WriteAllLines(Path.Combine(StubState.Folder("air"), _ssid), new[] { auth, _key });
            _hotspotOpen = true;
            Console.WriteLine("hotspot {0} open", _ssid);
        }

        private void CloseHotspot()
        {
            _hotspotOpen = false;
            File.Delete(Path.Combine(StubState.Folder("air"), _ssid));
            Console.WriteLine("hotspot {0} closed", _ssid);
        }

        private void PushProc()
        {
            while (true)
            {
                Thread.Sleep(PUSH_INTERVAL);
                if (_hotspotOpen)
                {
                    _flow += 3;
                    PhoneHotspotInfo info = new PhoneHotspotInfo { hotspotName = _ssid, battery = 80, network = "LTE", semaphore = 4, flow = _flow, isCellularOpen = 0, isSupportHotspot = 0 };
                    Broadcast(FeatureId.HOTSPOT, FoxCode.HotspotMessage.MSG_PUSH_HOTSPOT, info);
                }
            }
        }

        private void Broadcast(int appId, int type, object content)
        {
            lock (_links)
            {
                foreach (FoxSocket link in _links)
                {
                    link.queueMessage(new Message(type, appId, JsonSerializer.SerializeObject(content)));
                }
            }
        }
    }
}
