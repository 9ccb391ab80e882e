/*
 * Joins this PC's Wi-Fi to a paired peer's hotspot and tracks the attempt as a state machine in
 * _hotSpotState. A CONNECT_HOTSPOT user action posts MSG_ASK_HOTSPOT and enters REQUESTING. The
 * peer's MSG_TEACH_HOTSPOT reply supplies SSID and password, then WlanController scan and connect
 * callbacks move the state through SCANNING and CONNECTING to CONNECTED_WIFI. onTick turns
 * over-long phases into failure or DISCONNECTED, and MSG_PUSH_HOTSPOT reports drive mobile-data
 * events while connected. Each state change is reported as a local event on its own thread, and
 * the state machine runs under the shared _syncObj lock.
 */
using System;
using System.Text;
using Com.Evritra.Fox.Common;
using System.Threading;
using Com.Evritra.Fox.Sdk;
using Com.Evritra.Fox.Service;
using Com.Evritra.Fox.Network;
using Com.Evritra.Fox.Network.Wlan;

namespace Com.Evritra.Fox.Feature.Hotspot
{
    class HotspotFeature : FoxFeature
    {
        private readonly string LogTag = "HotspotFeature";
        // Operating status of Tethering service
        private int _hotSpotState;

        private WlanController _wlanController = null;
        private WlanInfo _wlanInfo = null;

        private FoxEventHub _foxEventHub = null;
        /// <summary>
        /// Set by start and cleared by stop; onMessage returns early and onUserAction and
        /// onQueryState throw STATE_SDK_STOPPED while it is false.
        /// </summary>
        private bool _isStarted = false;

        // Recode the mac of the last successfully connected phone
        private string _lastTargetBtMac = "";

        // Mobile flow at the first report after connecting
        private int _baseMobileFlow;

        // Mobile threshold flow 
        private int _mobileThreshold = 1;
        /// <summary>
        /// -1 means no flow report has been seen since the last CONNECT_HOTSPOT, so the next one
        /// becomes the base instead of being compared.
        /// </summary>
        private int _lastMobileFlow = -1;

        // Request hotspot timeout 
        private const int SCANTIMEOUT = 60;   //seconds
        /// <summary>
        /// These limits are seconds as well; CheckTimeout compares each against TotalSeconds on
        /// every onTick.
        /// </summary>
        private const int REQUESTTIMEOUT = 30;
        private const int CONNECTTIMEOUT = 60;
        private const int DISCONNECTTIMEOUT = 30;
        /// <summary>
        /// Each start time is stamped just before entering its state, so CheckTimeout measures only
        /// the time spent in that state.
        /// </summary>
        private DateTime _startScanTime;
        private DateTime _startRequestTime;
        private DateTime _startConnectTime;
        private DateTime _startDisconnectTime;

        /// <summary>
        /// Static, so all HotspotFeature instances share this one lock.
        /// </summary>
        private static Object _syncObj = new Object();  // lock until return value

        public HotspotFeature()
        {
            // Because the state already starts as DISCONNECTED, the DISCONNECTED transition in
            // start fires no event on a first start.
            _hotSpotState = FoxCode.HotSpotStatus.DISCONNECTED;
        }

        #region FoxFeature Overrides

        public int getId()
        {
            return FoxCode.Feature.HOTSPOT;
        }

        public void onMessage(FoxDeviceImpl foxDevice, int type, byte[] content)
        {
            // Messages arriving before start or after stop are dropped without logging.
            if (!_isStarted)
            {
                return;
            }

            string contentStr = UTF8Encoding.UTF8.GetString(content);

            switch (type)
            {
                case FoxCode.HotspotMessage.MSG_PUSH_HOTSPOT:
                    {
                        Logger.Instance.Debug(LogTag, "OnMessage", "Received message MSG_PUSH_HOTSPOT from device: {0}", foxDevice.getMacAddress());

                        // The device flags are updated for every reporting peer. Only the flow
                        // goes through the lock, where OnMobileDataChanged keeps reports from the
                        // current target alone.
                        PhoneHotspotInfo phoneHotspotInfo = JsonSerializer.DeserializeObject<PhoneHotspotInfo>(content);
                        if (phoneHotspotInfo != null)
                        {
                            foxDevice.setSupportHotspot(phoneHotspotInfo.isSupportHotspot);
                            foxDevice.setCellularOpen(phoneHotspotInfo.isCellularOpen);
                            foxDevice.setHotspotName(phoneHotspotInfo.hotspotName);
                            lock (_syncObj)
                            {
                                this.OnMobileDataChanged(foxDevice.getMacAddress(), phoneHotspotInfo.flow);
                            }
                        }
                        else
                        {
                            Logger.Instance.Error(LogTag, "JsonSerializerObject failed to Deserialize hotspot info.");
                        }
                    }
                    break;
                case FoxCode.HotspotMessage.MSG_TEACH_HOTSPOT:
                    {
                        lock (_syncObj)
                        {
                            // received hotspot info from Initiator device
                            if (_hotSpotState == FoxCode.HotSpotStatus.REQUESTING)
                            {
                                Logger.Instance.Info(LogTag, "OnMessage", "Received message MSG_TEACH_HOTSPOT from device: {0}", foxDevice.getMacAddress());
                                // Kept in _wlanInfo so the scan, connect and disconnect callbacks
                                // can match SSIDs against it; replies arriving outside REQUESTING
                                // never get this far.
                                _wlanInfo = JsonSerializer.DeserializeObject<WlanInfo>(content);
                                if (_wlanInfo != null)
                                {
                                    // cmd 0 means the peer opened its hotspot; any other value
                                    // ends the request with REQUEST_FAIL.
                                    if (_wlanInfo.cmd == 0)
                                    {
                                        // With no controller the state stays REQUESTING until
                                        // CheckTimeout fails it after REQUESTTIMEOUT.
                                        if (_wlanController != null)
                                        {
                                            // If the PC is already on that SSID, scan and connect
                                            // are skipped and the state jumps from REQUESTING
                                            // straight to CONNECTED_WIFI.
                                            if (_wlanController.GetConnectedWifiName().Equals(_wlanInfo.ssid))
                                            {
                                                Logger.Instance.Info(LogTag, "OnMessage", "Hotspot is already connected, ssid name: {0}", _wlanInfo.ssid);
                                                OnHotspotStateChanged(FoxCode.HotSpotStatus.CONNECTED_WIFI);
                                            }
                                            else
                                            {
                                                Logger.Instance.Info(LogTag, "OnMessage", "Open hotspot succeed, ssid name: {0}, scanning...", _wlanInfo.ssid);
                                                // Stamped before the scan starts, so both
                                                // CheckTimeout and the rescan loop in
                                                // WlanController_WlanScanComplete measure from here.
                                                _startScanTime = DateTime.Now;
                                                OnHotspotStateChanged(FoxCode.HotSpotStatus.SCANNING);
                                                _wlanController.ScanWlan();
                                            }
                                        }
                                    } 
                                    else
                                    {
                                        Logger.Instance.Info(LogTag, "onMessage", "Open hotspot failed, ssid name: {0}", _wlanInfo.ssid);
                                        OnHotspotStateChanged(FoxCode.HotSpotStatus.REQUEST_FAIL);
                                    }
                                }
                                else
                                {
                                    Logger.Instance.Error(LogTag, "JsonSerializerObject failed to Deserialize wlan info.");
                                }
                            }
                        }
                    }
                    break;
                default:
                    Logger.Instance.Error(LogTag, "onMessage Invalid type.");
                    break;
            }
        }

        public void onDeviceStateChanged(FoxDeviceImpl foxDevice, int connected)
        {
            Logger.Instance.Debug(LogTag, "onDeviceStateChanged");
        }

        /// <summary>
        /// Timeouts are noticed only here, so their precision is the tick interval. With one tick
        /// per second, for example, a request is failed on the first tick more than 30 s after it
        /// began, between 30 and 31 s.
        /// </summary>
        public void onTick()
        {
            lock (_syncObj)
            {
                CheckTimeout();
            }
        }

        public void onUserAction(int type, params object[] parameter)
        {
            Logger.Instance.Info(LogTag, "onUserAction", "type: {0}", type);

            // The start check comes first, so a stopped feature reports STATE_SDK_STOPPED even
            // when Wi-Fi is off.
            if (!_isStarted)
            {
                throw new FoxException(FoxCode.State.STATE_SDK_STOPPED);
            }

            if (!_wlanController.IsWifiEnabled())
            {
                throw new FoxException(FoxCode.HotspotError.WIFI_DISABLE);
            }

            switch (type)
            {
                case FoxCode.HotspotUserAction.CONNECT_HOTSPOT:
                    {
                        // parameter[0] must be an address the hub knows; an empty array or an
                        // unknown address throws INVALID_ARG.
                        if (parameter.Length > 0)
                        {
                            string btAddress = parameter[0] as string;
                            if (_foxEventHub.getDevice(btAddress) != null)
                            {
                                _lastTargetBtMac = btAddress;

                                lock (_syncObj)
                                {
                                    // Reset so that the first flow report after this connect sets
                                    // a fresh base.
                                    _lastMobileFlow = -1;  //重置
                                    // ConnectHotspot still throws DEVICE_NOT_CONNECTED when the
                                    // device is known but not connected.
                                    ConnectHotspot(btAddress);
                                }
                            }
                            else
                            {
                                Logger.Instance.Error(LogTag, "onUserAction", "The bt mac address is invalid or not created.");
                                throw new FoxException(FoxCode.Error.INVALID_ARG);
                            }
                        }
                        else
                        {
                            Logger.Instance.Error(LogTag, "onUserAction", "The parameter is empty.");
                            throw new FoxException(FoxCode.Error.INVALID_ARG);
                        }
                    }
                    break;
                case FoxCode.HotspotUserAction.DISCONNECT_HOTSPOT:
                    {
                        // Acts on the last connect target; DisconnectHotspot decides, per state,
                        // what has to be undone.
                        if (string.IsNullOrEmpty(_lastTargetBtMac))
                        {
                            throw new FoxException(FoxCode.Error.STATE_NOT_MATCH);
                        }

                        lock (_syncObj)
                        {
                            DisconnectHotspot(_lastTargetBtMac);
                        }
                    }
                    break;
                case FoxCode.HotspotUserAction.SET_THRESHOLD:
                    {
                        // parameter[0] is unboxed as int; values below 1 throw INVALID_ARG, so the
                        // smallest threshold is 1.
                        int threshold = (int)parameter[0];
                        if (threshold >= 1)
                        {
                            Logger.Instance.Debug(LogTag, "onUserAction", "threshold = {0}", threshold);

                            _mobileThreshold = threshold;
                        }
                        else
                        {
                            throw new FoxException(FoxCode.Error.INVALID_ARG);
                        }
                    }
                    break;
                default:
                    Logger.Instance.Error(LogTag, "onUserAction", "type doesn't support. type = {0}", type);
                    throw new FoxException(FoxCode.Error.INVALID_ARG);
            }
        }

        public object onQueryState(int type)
        {
            if (!_isStarted)
            {
                throw new FoxException(FoxCode.State.STATE_SDK_STOPPED);
            }

            // Results come back boxed: state and threshold as int, the target address as string.
            // An unknown query type yields null instead of throwing.
            switch (type)
            {
                case FoxCode.HotspotQuery.HOTSPOT_STATE:
                    return _hotSpotState;
                case FoxCode.HotspotQuery.HOTSPOT_BT_MAC:
                    return _lastTargetBtMac;
                case FoxCode.HotspotQuery.MOBILE_THRESHOLD:
                    return _mobileThreshold;
                default:
                    return null;
            }
        }

        public void start(FoxEventHub foxEventHub)
        {
            Logger.Instance.Debug(LogTag, "start hotspot feature");

            // A new controller is made on each start and its four events are subscribed; stop
            // removes the handlers and drops the controller.
            _wlanController = new WlanController();
            _isStarted = true;
            _foxEventHub = foxEventHub;
            _wlanController.WlanConnected += new WlanController.WlanConnectedEventHandler(WlanController_WlanConnected);
            _wlanController.WlanDisconnected += new WlanController.WlanDisconnectedEventHandler(WlanController_WlanDisconnected);
            _wlanController.WlanScanCompleted += new WlanController.WlanScanCompletedEventHandler(WlanController_WlanScanComplete);
            _wlanController.WlanInterfaceDisabled += new WlanController.WlanInterfaceDisabledEventHandler(WlanController_WlanInterfaceDisabled);
            // Fires a local event only if the state was not already DISCONNECTED.
            OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
        }

        public void stop()
        {
            Logger.Instance.Debug(LogTag, "stop hotspot feature");

            if (_wlanController != null)
            {
                // Removal with fresh delegate instances works because delegates compare equal by
                // target and method.
                _wlanController.WlanConnected -= new WlanController.WlanConnectedEventHandler(WlanController_WlanConnected);
                _wlanController.WlanDisconnected -= new WlanController.WlanDisconnectedEventHandler(WlanController_WlanDisconnected);
                _wlanController.WlanScanCompleted -= new WlanController.WlanScanCompletedEventHandler(WlanController_WlanScanComplete);
                _wlanController.WlanInterfaceDisabled -= new WlanController.WlanInterfaceDisabledEventHandler(WlanController_WlanInterfaceDisabled);
                
            }

            lock (_syncObj)
            {
                // Releases WiFi if it is occupied
                DisconnectHotspot(_lastTargetBtMac);
                // DisconnectHotspot can leave DISCONNECTING. This forces DISCONNECTED because the
                // controller, whose disconnect event would finish that step, is unsubscribed above
                // and dropped below.
                OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);

                _wlanInfo = null;
                // Cleared after the state calls above. Their FireLocalEvent calls have already
                // captured the hub, so those events still go out.
                _foxEventHub = null;
                _isStarted = false;
                _wlanController = null;
            }
        }

        #endregion

        #region Implementation

        private void WlanController_WlanConnected(object sender, ConnectedCompleteEventArgs e)
        {
            // The SSID arrives as bytes with an explicit length and is decoded as UTF-8 for
            // comparison with the SSID from the peer's reply.
            String ssidName = UTF8Encoding.UTF8.GetString(e.SSID, 0, e.SSIDLength);
            Logger.Instance.Info(LogTag, "WlanController_WlanConnected", "The connected ssid name: {0}, _hotSpotState: {1}", ssidName, _hotSpotState);

            lock (_syncObj)
            {
                // Before any MSG_TEACH_HOTSPOT reply, connections are ignored. After it, joining
                // any network other than the hotspot abandons the attempt.
                if (_wlanInfo != null)
                {
                    if (ssidName == _wlanInfo.ssid)
                    {
                        OnHotspotConnected();
                    }
                    else
                    {
                        OnOtherWlanConnected();
                    }
                }
            }
        }

        private void WlanController_WlanDisconnected(object sender, DisconnectedEventArgs e)
        {
            string ssidName = e.ProfileName;
            Logger.Instance.Info(LogTag, "WlanController_WlanDisconnected", "The disconnected ssid name: {0}, _hotSpotState: {1}", ssidName, _hotSpotState);

            lock (_syncObj)
            {
                // Compares the event's profile name against the hotspot SSID; disconnects from
                // other networks are ignored.
                if (_wlanInfo != null && ssidName == _wlanInfo.ssid)
                {
                    OnHotspotDisconnected();
                }
            }
        }

        private void WlanController_WlanScanComplete(object sender, ScanCompletedEventArgs e)
        {
            lock (_syncObj)
            {
                // Scan results count only while SCANNING; scans ending in any other state, such as
                // after a timeout, change nothing.
                if (_hotSpotState == FoxCode.HotSpotStatus.SCANNING)
                {
                    Logger.Instance.Info(LogTag, "WlanController_WlanScanComplete", "_hotSpotState: {0}", _hotSpotState);
                    if (_wlanInfo != null && _wlanController != null)
                    {
                        // Passed by ref so IsConnectableWifiExist can set the found network's
                        // algorithm; RSNA_PSK remains if the call leaves it unchanged.
                        Dot11AuthAlgorithm authAlgorithm = Dot11AuthAlgorithm.RSNA_PSK;

                        string ssid = _wlanInfo.ssid;
                        if (_wlanController.IsConnectableWifiExist(ssid, ref authAlgorithm))
                        {
                            Logger.Instance.Info(LogTag, "WlanController_WlanScanComplete", "wlan found, ssid name: {0}", ssid);

                            // Fires a warning event only for open networks; the connect goes ahead
                            // either way.
                            VerifyAuthAlgorithm(ssid, authAlgorithm);

                            Logger.Instance.Info(LogTag, "WlanController_WlanScanComplete", "connecting... ssid name: {0}", ssid);
                            _startConnectTime = DateTime.Now;
                            OnHotspotStateChanged(FoxCode.HotSpotStatus.CONNECTING);
                            _wlanController.ConnectWlan(ssid, authAlgorithm, _wlanInfo.pwd);
                        }
                        else
                        {
                            // Rescans after a one-second pause while still under SCANTIMEOUT. For
                            // example, a scan ending 59.5 s after _startScanTime rescans, while
                            // one ending at 60 s fails. The pause happens inside the lock, so
                            // onTick, messages and other callbacks wait for it.
                            TimeSpan span = DateTime.Now - _startScanTime;
                            if (span.TotalSeconds < SCANTIMEOUT)
                            {
                                Thread.Sleep(1000);
                                Logger.Instance.Error(LogTag, "WlanController_WlanScanComplete", "wlan not found, scan again, ssid name: {0}", ssid);
                                _wlanController.ScanWlan();
                            }
                            else
                            {
                                Logger.Instance.Error(LogTag, "WlanController_WlanScanComplete", "scan timeout, time: {0} seconds, ssid name: {1}", span.TotalSeconds, ssid);
                                OnConnnectedFail();
                            }
                        }
                    }
                    else
                    {
                        Logger.Instance.Info(LogTag, "WlanController_WlanScanComplete", "_wlanInfo is empty, hotspot feature may be stopped");
                        OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                    }
                }
            }
        }

        private void WlanController_WlanInterfaceDisabled(object sender, InterfaceDisabledEventArgs e)
        {
            Logger.Instance.Info(LogTag, "WlanController_WlanInterfaceDisabled", "_hotSpotState: {0}", _hotSpotState);
            lock (_syncObj)
            {
                // Goes straight to DISCONNECTED without posting MSG_CLOSE_HOTSPOT to the peer.
                this.OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
            }
        }

        #region

        private void ConnectHotspot(string peerBtMac)
        {
            Logger.Instance.Info(LogTag, "ConnectHotspot", "Post MSG_ASK_HOTSPOT to peer device: {0}", peerBtMac);

            // check if the bt mac is connected
            FoxDeviceImpl device = _foxEventHub.getDevice(peerBtMac);
            // Caller holds _syncObj. Both device checks throw before any state change, so a
            // rejected request leaves the state as it was.
            if (device == null)
            {
                throw new FoxException(FoxCode.Feature.DEVICE_NOT_FOUND);
            }

            if (!device.isConnected())
            {
                throw new FoxException(FoxCode.Feature.DEVICE_NOT_CONNECTED);
            }

            // REQUESTING is left only by a MSG_TEACH_HOTSPOT reply, by CheckTimeout after
            // REQUESTTIMEOUT, or by a disconnect.
            _startRequestTime = DateTime.Now;
            OnHotspotStateChanged(FoxCode.HotSpotStatus.REQUESTING);
            _foxEventHub.postMessage(peerBtMac, FoxCode.Feature.HOTSPOT, FoxCode.HotspotMessage.MSG_ASK_HOTSPOT, null);
        }

        private void DisconnectHotspot(string peerBtMac)
        {
            Logger.Instance.Info(LogTag, "DisconnectHotspot", "peerBtMac: {0}, _hotSpotState: {1}", peerBtMac, _hotSpotState);

            // Undoes the stage the attempt has reached and tells the peer to close its hotspot.
            // DISCONNECTED and the states falling to default, such as the fail states and
            // DISCONNECTING, do nothing.
            switch (_hotSpotState)
            {
                case FoxCode.HotSpotStatus.DISCONNECTED:
                    {
                        Logger.Instance.Info(LogTag, "DisconnectHotspot", "Hotspot is already disconnected.");
                        break;
                    }
                case FoxCode.HotSpotStatus.REQUESTING:
                case FoxCode.HotSpotStatus.SCANNING:
                    {
                        OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                        this.CloseHotspot(peerBtMac);
                        break;
                    }
                case FoxCode.HotSpotStatus.CONNECTING:
                    {
                        if (_wlanController != null) // Discourages wlan connecting
                        {
                            _wlanController.DisconnectWlan();
                        }

                        OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                        this.CloseHotspot(peerBtMac);
                        break;
                    }
                case FoxCode.HotSpotStatus.CONNECTED_WIFI:
                    {
                        if (_wlanController != null) // Disconnect wlan which is connected
                        {
                            // While connected, the state becomes DISCONNECTING and ends on the
                            // WLAN disconnect event or after DISCONNECTTIMEOUT.
                            _startDisconnectTime = DateTime.Now;
                            OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTING);
                            _wlanController.DisconnectWlan();
                        }

                        this.CloseHotspot(peerBtMac);
                        break;
                    }
                default:
                    break;
            }
        }

        private void FireLocalEvent(int message, object parameter)
        {
            // Each event runs on a new thread so hub listeners run outside _syncObj. The hub is
            // captured now, so events fired just before stop still carry it. Because of the
            // separate threads, two quick events such as DISCONNECTING then DISCONNECTED may
            // arrive in either order.
            LocalEventParam localEvent = new LocalEventParam();
            localEvent.message = message;
            localEvent.parameter = parameter;
            localEvent.foxEventHub = _foxEventHub;
            Thread localEventThread = new Thread(new ParameterizedThreadStart(FireLocalEventProc));
            localEventThread.Start(localEvent);
        }

        /// <summary>
        /// Bundles the event for the thread start, which takes a single object.
        /// </summary>
        private class LocalEventParam
        {
            public int message;
            public object parameter;
            public FoxEventHub foxEventHub;
        }

        private void FireLocalEventProc(object parameter)
        {
            LocalEventParam localEvent = parameter as LocalEventParam;
            // Nothing is delivered if the hub was already null when the event was fired.
            if (localEvent != null && localEvent.foxEventHub != null)
            {
                localEvent.foxEventHub.fireLocalEvent(FoxCode.Feature.HOTSPOT, localEvent.message, localEvent.parameter);
            }
        }

        private void CloseHotspot(string peerBtMac)
        {
            Logger.Instance.Info(LogTag, "CloseHotspot", "Post MSG_CLOSE_HOTSPOT to peer device: {0}", peerBtMac);
            _foxEventHub.postMessage(peerBtMac, FoxCode.Feature.HOTSPOT, FoxCode.HotspotMessage.MSG_CLOSE_HOTSPOT, null);
        }

        private void OnConnnectedFail()
        {
            // Shared end of the REQUESTING, SCANNING and CONNECTING timeouts and of a scan that
            // never finds the SSID: CONNECT_FAIL locally and MSG_CLOSE_HOTSPOT to the last target.
            Logger.Instance.Info(LogTag, "OnConnnectedFail", "the _hotSpotState: {0}", _hotSpotState);
            OnHotspotStateChanged(FoxCode.HotSpotStatus.CONNECT_FAIL);
            CloseHotspot(_lastTargetBtMac);
        }

        /// <summary>
        /// Example with threshold 5: the first report of 100 sets the base. A report of 103 fires
        /// nothing. 105 fires 5 and moves the last value to 105. 112 fires 12. A falling value
        /// never fires. Caller holds _syncObj.
        /// </summary>
        private void OnMobileDataChanged(string btMacAddress, int flow)
        {
            // Reports from any other peer, or in any state but CONNECTED_WIFI, leave both counters
            // untouched.
            if (_hotSpotState == FoxCode.HotSpotStatus.CONNECTED_WIFI && btMacAddress == _lastTargetBtMac)
            {
                if (_lastMobileFlow == -1)
                {
                    _lastMobileFlow = flow;
                    _baseMobileFlow = _lastMobileFlow;
                }
                else
                {
                    // the threshold should >= _lastMobileFlow + _mobileThreshold
                    if (flow >= (_lastMobileFlow + _mobileThreshold))
                    {
                        // Smaller rises add up across reports, because _lastMobileFlow moves only
                        // when an event fires.
                        FireLocalEvent(FoxCode.HotspotLocalEvent.MOBILE_DATA_CHANGED, (flow - _baseMobileFlow));

                        _lastMobileFlow = flow;
                    }
                }
            }
        }

        private void CheckTimeout()
        {
            // Caller holds _syncObj. Each check is strict, so a phase is failed only after more
            // than its full limit has passed.
            switch (_hotSpotState)
            {
                case FoxCode.HotSpotStatus.REQUESTING:
                    if ((DateTime.Now - _startRequestTime).TotalSeconds > REQUESTTIMEOUT)
                    {
                        Logger.Instance.Info(LogTag, "CheckTimeout", "Hotspot request timeout");
                        this.OnConnnectedFail();
                    }
                    break;
                case FoxCode.HotSpotStatus.SCANNING:
                    if ((DateTime.Now - _startScanTime).TotalSeconds > SCANTIMEOUT)
                    {
                        Logger.Instance.Info(LogTag, "CheckTimeout", "Hotspot scan timeout");
                        this.OnConnnectedFail();
                    }
                    break;
                case FoxCode.HotSpotStatus.CONNECTING:
                    if ((DateTime.Now - _startConnectTime).TotalSeconds > CONNECTTIMEOUT)
                    {
                        Logger.Instance.Info(LogTag, "CheckTimeout", "Hotspot connect timeout");
                        this.OnConnnectedFail();
                    }
                    break;
                // DISCONNECTING times out to DISCONNECTED without another close message, since
                // DisconnectHotspot has already sent one.
                case FoxCode.HotSpotStatus.DISCONNECTING:
                    if ((DateTime.Now - _startDisconnectTime).TotalSeconds > DISCONNECTTIMEOUT)
                    {
                        Logger.Instance.Info(LogTag, "CheckTimeout", "Hotspot disconnect timeout");
                        OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                    }
                    break;
                default:
                    break;
            }
        }

        private void OnHotspotStateChanged(int state)
        {
            // An unchanged state fires nothing, so repeated transitions send no duplicate events;
            // the state number itself is the local event message.
            if (_hotSpotState != state)
            {
                _hotSpotState = state;
                FireLocalEvent(_hotSpotState, null);
            }
        }

        private void OnHotspotConnected()
        {
            // Connect events in any other state, for example after a timeout set CONNECT_FAIL, are
            // ignored.
            if (_hotSpotState == FoxCode.HotSpotStatus.CONNECTING)
            {
                OnHotspotStateChanged(FoxCode.HotSpotStatus.CONNECTED_WIFI);
            }
        }

        private void OnHotspotDisconnected()
        {
            switch (_hotSpotState)
            {
                // Losing the link while connected makes the peer close its hotspot; in
                // DISCONNECTING the close was already sent.
                case FoxCode.HotSpotStatus.CONNECTED_WIFI:
                    {
                        OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                        CloseHotspot(_lastTargetBtMac);
                        break;
                    }
                case FoxCode.HotSpotStatus.DISCONNECTING:
                    {
                        OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                        break;
                    }
                default:
                    break;
            }
        }

        private void OnOtherWlanConnected()
        {
            // Any state but DISCONNECTED, the fail states included, is ended and a close is posted
            // to the last target.
            if (_hotSpotState != FoxCode.HotSpotStatus.DISCONNECTED)
            {
                OnHotspotStateChanged(FoxCode.HotSpotStatus.DISCONNECTED);
                CloseHotspot(_lastTargetBtMac);
            }
        }

        private void VerifyAuthAlgorithm(string ssid, Dot11AuthAlgorithm encrypt)
        {
            // Open networks fire OPEN_HOTSPOT_CONNECTIONS; every other algorithm fires nothing.
            if (encrypt == Dot11AuthAlgorithm.IEEE80211_Open)
            {
                // Connected hotspot with OPEN encryption, The system will pop up a warning dialog.
                FireLocalEvent(FoxCode.HotspotLocalEvent.OPEN_HOTSPOT_CONNECTIONS, null);
                Logger.Instance.Info(LogTag, "OnWlanAuthAlgorithm", "The hotspot encryption is OPEN, ssid name: {0}", ssid);
            }
        }
        #endregion
        #endregion
    }
}
