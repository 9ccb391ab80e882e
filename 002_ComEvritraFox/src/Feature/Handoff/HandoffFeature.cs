/*
 * Connects a local HTTP server to the handoff messages exchanged with paired devices. start keeps
 * the event hub and starts HttpServer on HTTP_PORT. Each URL the server reports is wrapped in a
 * WebUrlInfo, serialized to JSON and posted as MSG_PUSH_HAND_OFF_URL. Incoming
 * MSG_PUSH_HAND_OFF_URL messages go the other way: the JSON is parsed and the sending device fires
 * SHARE_URL with the URL or CLOSE_SHARE_URL. stop clears the hub before stopping the server, and
 * the same server object is reused on the next start.
 */
using System;
using System.Text;
using Com.Evritra.Fox.Service;
using Com.Evritra.Fox.Network;
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Sdk;
using Com.Evritra.Fox.Network.Wlan;

namespace Com.Evritra.Fox.Feature.Handoff
{
    class HandoffFeature:FoxFeature
    {
        private readonly string LogTag = "HandoffFeature";

        private FoxEventHub _foxEventHub = null;
        private HttpServer _httpServer = null;
        /// <summary>
        /// Fixed listening port; if StartServer returns false for it, start throws
        /// FUNCTION_SUSPENDED.
        /// </summary>
        private const int HTTP_PORT = 62341;

        #region FoxFeature Overrides

        public int getId()
        {
            return FoxCode.Feature.HANDOFF;
        }

        public void onMessage(FoxDeviceImpl foxDevice, int type, byte[] content)
        {
            Logger.Instance.Info(LogTag, "onMessage", "peerBtMac:{0},type:{1}", foxDevice.getMacAddress(), type);
            if (type == FoxCode.HandoffMessage.MSG_PUSH_HAND_OFF_URL)
            {
                // A null payload is dropped without any log, while any other message type is
                // logged as an error.
                if (null != content)
                {
                    Logger.Instance.Info(LogTag, "onMessage", "The msg:{0}", Encoding.UTF8.GetString(content));

                    WebUrlInfo webUrlInfo = JsonSerializer.DeserializeObject<WebUrlInfo>(content);
                    if (null != webUrlInfo)
                    {
                        // Only HANDFOFF_OPEN shares the URL; every other cmd value closes the
                        // share and passes null instead of a URL.
                        if (FoxCode.HandoffMessageControl.HANDFOFF_OPEN == webUrlInfo.cmd)
                        {
                            foxDevice.fireHandoffEvent(FoxCode.Handoff.SHARE_URL, webUrlInfo.url);
                        }
                        else
                        {
                            foxDevice.fireHandoffEvent(FoxCode.Handoff.CLOSE_SHARE_URL, null);
                        }
                    }
                    else
                    {
                        Logger.Instance.Error(LogTag, "onMessage", "MSG_PUSH_HAND_OFF_URL but the msg is not invalid");
                    }
                }
            }
            else
            {
                Logger.Instance.Error(LogTag, "onMessage Invalid type");
            }

        }

        public void onDeviceStateChanged(FoxDeviceImpl foxDevice, int connected)
        {
            Logger.Instance.Debug(LogTag, "onDeviceStateChanged");
        }

        public void onTick()
        {
            
        }

        /// <summary>
        /// Every user action and every state query is rejected with INVALID_ARG, so callers cannot
        /// drive or query this feature.
        /// </summary>
        public void onUserAction(int type, params object[] parameter)
        {
            Logger.Instance.Info(LogTag, "onUserAction", " NotImplemented the type:{0}", type);
            throw new FoxException(FoxCode.Error.INVALID_ARG);
        }

        public object onQueryState(int type)
        {
            throw new FoxException(FoxCode.Error.INVALID_ARG);
        }

        public void start(FoxEventHub foxEventHub)
        {
            Logger.Instance.Debug(LogTag, "start");

            // Stored before the server starts, so URL events raised as soon as it listens can
            // already post. If the start fails, the hub stays stored and the exception reaches the
            // caller.
            _foxEventHub = foxEventHub;
            if (!StartHttpServer())
            {
                Logger.Instance.Error(LogTag, "start failed");
                throw new FoxException(FoxCode.Error.FUNCTION_SUSPENDED);
            }
        }

        /// <summary>
        /// The HttpServer is only stopped, not released, so a later start reuses it.
        /// </summary>
        public void stop()
        {
            _foxEventHub = null;
            StopHttpServer();
        }

        #endregion

        #region Implementation

        private bool StartHttpServer()
        {
            Logger.Instance.Info(LogTag, "StartHttpServer enter");

            // Created and subscribed once; later starts reuse it, so the URL handler is never
            // added twice.
            if (null == _httpServer)
            {
                _httpServer = new HttpServer();
                _httpServer.onUrlChangedEvent += new Action<string, int>(_httpServer_onUrlChangedEvent);
            }
            return _httpServer.StartServer(HTTP_PORT);
        }

        private void _httpServer_onUrlChangedEvent(string url, int cmd)
        {
            // Null after stop(). Drops the URL instead of posting it. Read once, since stop() may
            // clear the field meanwhile.
            FoxEventHub foxEventHub = _foxEventHub;
            if (null != foxEventHub)
            {
                Logger.Instance.Info(LogTag, "_httpServer_onUrlChangedEvent enter and url:{0},cmd:{1}", url, cmd);                

                WebUrlInfo webUrlInfo = new WebUrlInfo();
                webUrlInfo.cmd = cmd;
                webUrlInfo.url = url;
                // Pushes from this server always carry an empty name and the URL type; only cmd
                // and url vary.
                webUrlInfo.name = "";
                webUrlInfo.type = FoxCode.HandoffType.URL;

                byte[] content = JsonSerializer.SerializeObject(webUrlInfo);

                foxEventHub.postMessage(null, FoxCode.Feature.HANDOFF, FoxCode.HandoffMessage.MSG_PUSH_HAND_OFF_URL, content);
            }
            else
            {
                Logger.Instance.Error(LogTag, "_httpServer_onUrlChangedEvent enter but _foxMessager is null");
            }
        }

        private void StopHttpServer()
        {
            Logger.Instance.Info(LogTag, "StopHttpServer enter");
            if (null != _httpServer)
            {
                _httpServer.StopServer();
            }

        }

        #endregion
    }
}
