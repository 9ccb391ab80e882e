using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Feature;
using Com.Evritra.Fox.Feature.Handoff;
using Com.Evritra.Fox.Feature.Hotspot;
using Com.Evritra.Fox.Listener;
using Com.Evritra.Fox.Sdk;
using Com.Evritra.Fox.Socket;
using System.Text.RegularExpressions; 

namespace Com.Evritra.Fox.Service
{
    /// <summary>
    /// Process-wide service that keeps devices and sockets keyed by Bluetooth MAC and features
    /// split across an enabled and a disabled map. It relays socket traffic to devices, features
    /// and listeners. A MAC has at most one entry in _btMac2Socket, and addFoxSocket is the only
    /// place that adds one.
    /// </summary>
    internal class FoxServiceManagerImpl : FoxServiceManager, FoxEventHub, FoxSocketMsgListener, FoxSocketListener
    {




        #region private data


        private string TAG = "FoxServiceManager";

        /// <summary>
        /// Singleton
        /// </summary>
        private static FoxServiceManagerImpl _instance = null;

        /// <summary>
        /// Event Listeners
        /// </summary>
        private List<FoxServiceListener> _listeners = new List<FoxServiceListener>();

        /// <summary>
        /// all visual FoxDevice.  Key,btPeerMac.
        /// </summary>
        private FoxConcurrentDictionary<String, FoxDeviceImpl> _btMac2Device = new FoxConcurrentDictionary<String, FoxDeviceImpl>();

        /// <summary>
        /// All Feature has registered.   Key,FeatureId
        /// </summary>
        private FoxConcurrentDictionary<int, FoxFeature> _id2FeatureEnable = new FoxConcurrentDictionary<int, FoxFeature>();

        /// <summary>
        /// All Feature has registered.   Key,FeatureId
        /// </summary>
        private FoxConcurrentDictionary<int, FoxFeature> _id2FeatureDisable = new FoxConcurrentDictionary<int, FoxFeature>();

        /// <summary>
        /// Bluetooth Server
        /// </summary>
        private BluetoothServer _bluetoothServer = null;

        /// <summary>
        /// All FoxSocket.   Key,btPeerMac.
        /// </summary>
        private FoxConcurrentDictionary<String, FoxSocket> _btMac2Socket = new FoxConcurrentDictionary<String, FoxSocket>();

        /// <summary>
        /// Tick thread
        /// </summary>
        private Thread _tickThread = null;

        /// <summary>
        /// Exit flag shared with the tick thread. stop() sets it and drops this reference; the
        /// thread keeps the one it was started with.
        /// </summary>
        private TickThreadState _tickThreadState = null;

        /// <summary>
        /// Local GUID.   It's a string identify this tool. 
        /// </summary>
        private readonly String MESSAGER_UUID = "{5AB34D14-8A46-4E95-A7E6-4A8EDA324905}";

        /// <summary>
        /// Lock object to ensure lock is  private object
        /// </summary>
        private static readonly object _lockObject = new object();

        #endregion

        #region singleton
        /// <summary>
        /// Runs once, from Instance under _lockObject. The log config is loaded before anything
        /// else logs. The features added here start enabled and leave that map only through
        /// enableFeature(id, false) or a failed start.
        /// </summary>
        private FoxServiceManagerImpl()
        {
            Logger.Instance.LoadConfig("FoxServiceSdk.log", "FoxServiceSdkLog");

            //add service's feature here
            FoxFeature fea = new HandoffFeature();
            _id2FeatureEnable.TryAdd(fea.getId(), fea);
            fea = new HotspotFeature();
            // Keyed by the feature's own id, which postCommand, queryState and incoming messages
            // use to find it.
            _id2FeatureEnable.TryAdd(fea.getId(), fea);

        }
        public static FoxServiceManagerImpl Instance  /// Property of the class
        {
            get
            {
                // Double-checked: the outer test skips the lock once the instance exists, and the
                // inner test stops two racing first callers from both constructing.
                if (_instance == null)
                {
                    lock (_lockObject)
                    {
                        if (_instance == null)
                        {
                            _instance = new FoxServiceManagerImpl();
                        }
                    }
                }
                return _instance;
            }
        }
        #endregion
        #region Implement FoxServiceManager Api

        /// <summary>
        /// Add FoxService Listener.    No data lost, if multi-thread add new Listener,
        /// but will callback the new Listener after invoke this function.
        /// </summary>
        /// <param name="listener"></param>
        /// <exception cref="com.evritra.fox.sdk.FoxException">
        /// It will throw exception if <c>listener</c> is null
        /// </exception>
        public void addListener(FoxServiceListener listener)
        {
            Logger.Instance.Debug(TAG, "addListener");
            if (listener == null)
            {
                Logger.Instance.Warn(TAG, "addListener", "listener is null");
                throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
            }
            lock (_listeners)
            {
                // A duplicate is ignored rather than rejected, so a listener added twice still
                // gets one callback per event.
                if (_listeners.Contains(listener))
                {
                    Logger.Instance.Warn(TAG, "addListener", "listener has already existed");
                    return;
                }
                Logger.Instance.Debug(TAG, "addListener", "add a new listener");
                _listeners.Add(listener);
            }

        }

        /// <summary>
        /// Remove FoxService Listener.    No data lost, if multi-thread remove,
        /// but will not callback the Listener after invoke this function.
        /// </summary>
        /// <param name="listener"></param>
        /// <exception cref="com.evritra.fox.sdk.FoxException">
        /// It will throw exception if this <c>listener</c> is not exist,
        /// or <c>listener </c> is null
        /// </exception>
        public void removeListener(FoxServiceListener listener)
        {
            Logger.Instance.Debug(TAG, "removeListener");

            if (listener == null)
            {
                Logger.Instance.Warn(TAG, "removeListener", "listener is null");
                throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
            }
            lock (_listeners)
            {
                // Unlike addListener, an unknown listener is an error here.
                if (_listeners.Contains(listener))
                {
                    Logger.Instance.Debug(TAG, "removeListener", "remove a listener");
                    _listeners.Remove(listener);
                    return;
                }
                else
                {
                    Logger.Instance.Warn(TAG, "removeListener", "lisnener never be added.");
                    throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
                }
            }


        }

        /// <summary>
        /// start FoxService
        /// </summary>
        public void start()
        {
            Logger.Instance.Info(TAG, "start");
            //already started
            if (_bluetoothServer != null)
            {
                Logger.Instance.Warn(TAG, "start", "already started");
                return;
            }

            //start bluetoothServer
            _bluetoothServer = new BluetoothServer(MESSAGER_UUID);
            _bluetoothServer.setNewSocketListener(this);
            _bluetoothServer.startlisten();

            // Ids whose start threw. They are disabled only after the loop, so _id2FeatureEnable
            // is not changed while it is enumerated.
            List<int> fail = new List<int>();
            //call feature onStart    // no need add lock
            foreach (FoxFeature feature in this._id2FeatureEnable.Values)
            {
                try
                {
                    feature.start(this);
                }
                catch (Exception e)     //some feature start failed!!. disable it.
                {
                    Logger.Instance.Error(TAG, "start", e.Message);
                    fail.Add(feature.getId());
                }
            }

            //tick thread
            this._tickThreadState = new TickThreadState();
            this._tickThread = new Thread(new ParameterizedThreadStart(tickThreadProc));
            _tickThread.Start(_tickThreadState);

            //need not add lock
            foreach (int id in fail)
            {
                // The server is already set, so enableFeature(id, false) moves the feature to the
                // disabled map and also calls its stop().
                this.enableFeature(id, false);
            }
            // Failure events go out only after every failed feature is disabled, so listeners see
            // those features as disabled.
            foreach (int id in fail)
            {
                fireLocalEvent(Common.FoxService.FEATURE_FOXSERVICE, CommonEvent.NOTIFY_SERVICE_START_FAIL, id);
            }
        }

        /// <summary>
        /// determine isStarted
        /// </summary>
        public bool isStarted()
        {
            return _bluetoothServer != null;
        }

        /// <summary>
        /// Stop FoxService
        /// </summary>
        public void stop()
        {
            Logger.Instance.Info(TAG, "stop", "stop");
            if (!this.isStarted())
            {
                Logger.Instance.Error(TAG, "stop", "Service doesn't start");
                return;
            }
            //destroy all device
            foreach (String mac in _btMac2Device.Keys)
            {
                this.destroyDevice(mac);
            }

            //stop tick thread
            if (_tickThreadState != null)
            {
                Logger.Instance.Debug(TAG, "stop", "set tick thread flag");
                // exit() only sets the flag. Interrupt wakes the thread from Thread.Sleep with
                // ThreadInterruptedException, which the loop's catch turns into thread exit.
                _tickThreadState.exit();
                _tickThreadState = null;
                _tickThread.Interrupt();
                _tickThread = null;
            }

            //call feature onStop     // no need add lock
            this.CallFeatureAction(FeatureAction.STOP, null, 0);

            //stop bluetoothServer

            _bluetoothServer.close();
            // Cleared last, so isStarted() stays true until the steps above are done.
            _bluetoothServer = null;
        }

        /// <summary>
        /// Create a new remote device. if there was  a device which has same btMac, it'll return the older one. activate it.
        /// </summary>
        /// <param name="peerBtMac">
        /// It represent a remote PC which has connect with current PC already.
        /// </param>
        /// <returns>
        /// FoxDevice
        /// </returns>
        /// <exception cref="com.evritra.fox.sdk.FoxException">
        /// (1) It will throw <c>FoxException</c> if parameter <c>btPeerMac</c> is illegal.
        /// It should be BT Mac. eg, \"00:0b:4f:04:7e:9d\"
        /// 
        /// (2) It will throw <c>FoxException</c> if the SDK not start yet.
        /// maybe you neglect to invoke @see com.evritra.fox.sdk.FoxSerivceManager#start()
        /// </exception>
        public FoxDevice createDevice(String btPeerMac)
        {
            Logger.Instance.Warn(TAG, "createDevice", "createDevice, btMac={0}", btPeerMac);

            if (!IsValidMacAddess(btPeerMac))
            {
                Logger.Instance.Error(TAG, "createDevice", "invalid bt mac");
                throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
            }

            if (!this.isStarted())
            {
                Logger.Instance.Error(TAG, "createDevice", "FoxServiceManager hasn't started yet.");
                throw new FoxException(FoxError.ERROR_NOT_START_YET);
            }

            // Lookup and insert share _lockObject, so two callers with one MAC get the same
            // device, and NOTIFY_NEW_DEVICE_AVAILABLE fires only for the first. No socket is
            // opened here; the tick thread connects to new devices on its next pass.
            lock (_lockObject)
            {
                FoxDeviceImpl deviceImpl = null;
                if (_btMac2Device.TryGetValue(btPeerMac, out deviceImpl))
                {
                    Logger.Instance.Warn(TAG, "createDevice", "already created. reuse old device");
                    return deviceImpl;
                }
                deviceImpl = new FoxDeviceImpl(btPeerMac, this, false);
                _btMac2Device.TryAdd(btPeerMac, deviceImpl);
                fireLocalEvent(Common.FoxService.FEATURE_FOXSERVICE, CommonEvent.NOTIFY_NEW_DEVICE_AVAILABLE, deviceImpl);
                return deviceImpl;
            }
        }

        /// <summary>
        /// Delete a remote device.
        /// </summary> 
        /// <param name="btPeerMac">
        /// </param>
        /// <exception cref="com.evritra.fox.sdk.FoxExceoption">
        /// It will throw <c>FoxException</c> if the device is not exist.
        /// </exception>
        public void destroyDevice(String btPeerMac)
        {
            Logger.Instance.Info(TAG, "destroyDevice", "destroyDevice. btMac = {0}", btPeerMac);
            if (!IsValidMacAddess(btPeerMac))
            {
                Logger.Instance.Error(TAG, "destroyDevice", "invalid bt mac");
                throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
            }

            FoxDeviceImpl foxDeviceImpl = null;
            // The device is removed before the socket. A tick pass or onNewSocket running now then
            // finds no device and closes any socket it opens instead of mapping it.
            if (!_btMac2Device.TryRemove(btPeerMac, out foxDeviceImpl))
            {
                Logger.Instance.Warn(TAG, "destroyDevice", "invalid parameter. can not find the device");
                throw new FoxException(FoxError.ERROR_DEVICE_NOT_EXIST);
            }

            FoxSocket foxSocket = null;
            // DISCONNECTED is reported only when a socket was mapped. NOTIFY_DEVICE_LOST below
            // fires either way.
            if (_btMac2Socket.TryRemove(btPeerMac, out foxSocket) && foxSocket != null)
            {
                Logger.Instance.Info(TAG, "destroyDevice", "close foxsocket");
                foxSocket.close();
                fireDeviceStateChanged(foxDeviceImpl, FoxDevice.STATUS_DISCONNECTED);
            }
            else
            {
                Logger.Instance.Debug(TAG, "destroyDevice", "Device doesn't connect");
            }

            fireLocalEvent(Common.FoxService.FEATURE_FOXSERVICE, CommonEvent.NOTIFY_DEVICE_LOST, foxDeviceImpl);
        }

        /// <summary>
        /// Get all virtual FoxDevice.
        /// </summary>
        /// <returns>
        /// List of FoxDevice.  If no devices it'll return a empty list.
        /// </returns>
        public List<FoxDevice> getDevices()
        {
            Logger.Instance.Debug(TAG, "getDevices");

            // A fresh list on each call; later changes to the device map do not show in it.
            List<FoxDevice> devices = new List<FoxDevice>();
            foreach (FoxDeviceImpl foxdevice in _btMac2Device.Values)
            {
                devices.Add(foxdevice);
            }
            return devices;
        }

        /// <summary>
        /// This method is used for the application send a feature command to the service
        /// to do some operation.
        /// </summary>
        /// 
        /// <param name="featureId">
        /// 	the id of the feature. The application of fox is that it runs on diverse
        /// 	devices owned by the same owner. It implements its unique features
        /// 	on the service. When it adds a feature to the sevices, it gets a feature
        /// 	id. With this id, the application on other device can send request
        /// 	to this feature.
        /// </param>
        /// <param name="type">
        /// 	the type of the message.
        /// </param>
        /// <exception cref="com.evritra.fox.sdk.FoxException">
        ///        It will throw <c>FoxException</c> if featureId is not found(not enabled yet).
        ///        
        ///        It will thrwo <c>FoxException</c> if SDK has not start yet.
        /// </exception>
        public void postCommand(int featureId, int type, params object[] args)
        {
            Logger.Instance.Debug(TAG, "postCommand", "featureId={0}, type={1}", featureId, type);
            if (!this.isStarted())
            {
                Logger.Instance.Error(TAG, "postCommand", "Service doesn't start");
                throw new FoxException(FoxError.ERROR_NOT_START_YET);
            }
            // FEATURE_FOXSERVICE is handled here and never looked up as a feature. Its only
            // command is TYPE_SETTINGS_CHANGE; other types are ignored.
            if (featureId == Common.FoxService.FEATURE_FOXSERVICE)
            {
                if (type == Common.FoxService.TYPE_SETTINGS_CHANGE)
                {
                    if (args != null)
                    {
                        // args[0] must be a boxed int that maps to a LogLevel. A params call with
                        // no arguments passes an empty array, not null.
                        int level = (int)args[0];
                        Logger.Instance.SetLogLevel((LogLevel)level);
                    }
                }
            }
            else
            {
                //find the feature
                FoxFeature foxFeature = null;
                if (_id2FeatureEnable.TryGetValue(featureId, out foxFeature) && foxFeature != null)
                {
                    foxFeature.onUserAction(type, args);
                    return;
                }
                Logger.Instance.Error(TAG, "postCommand", "feature doesn't enable. FeatureId = {0}", featureId);
                throw new FoxException(FoxError.ERROR_FEATURE_NOT_EXIST);
            }
        }

        /// <summary>
        /// query the state of the feature.
        /// </summary> 
        /// <param name="featureId">
        /// 	the id of the feature. The application of fox is that it runs on diverse
        /// 	devices owned by the same owner. It implements its unique features
        /// 	on the service. When it adds a feature to the sevices, it gets a feature
        /// 	id. With this id, the application on other device can send request
        /// 	to this feature.
        /// </param>
        /// <param name="type">
        /// the state you want to know. It should be knonw by it invoker.
        /// </param>
        /// <returns>return if the device is on the state for the feature</returns>
        public object queryState(int featureId, int type)
        {
            Logger.Instance.Debug(TAG, "queryState", "queryState featureId={0}, type={1}", featureId, type);
            if (!this.isStarted())
            {
                Logger.Instance.Error(TAG, "queryState", "Service doesn't start");
                throw new FoxException(FoxError.ERROR_NOT_START_YET);
            }
            FoxFeature foxFeature = null;
            if (_id2FeatureEnable.TryGetValue(featureId, out foxFeature) && foxFeature != null)
            {
                return foxFeature.onQueryState(type);
            }
            Logger.Instance.Error(TAG, "queryState", "feature doesn't enable. FeatureId = {0}", featureId);
            // Same missing-feature case as postCommand, but reported as ERROR_INVALID_PARAMETER.
            throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
        }

        /// <summary>
        /// Enable or disable a FoxFeature
        /// </summary>
        /// <param name="featureId">
        /// 	the id of the feature. The application of fox is that it runs on diverse
        /// 	devices owned by the same owner. It implements its unique features
        /// 	on the service. When it adds a feature to the sevices, it gets a feature
        /// 	id. With this id, the application on other device can send request
        /// 	to this feature.
        /// </param>
        /// <param name="enable">
        ///		To enable or disable
        /// </param>
        public void enableFeature(int featureId, bool enable)
        {
            Logger.Instance.Debug(TAG, "enableFeature");
            FoxFeature foxFeature = null;
            if (enable)  //enable feature
            {
                if (_id2FeatureDisable.TryGetValue(featureId, out foxFeature) && foxFeature != null) //move from disable map to enable map
                {
                    // While the service is stopped, enabling a disabled feature does nothing: it
                    // stays disabled and no error is thrown.
                    if (this.isStarted())
                    {
                        Logger.Instance.Debug(TAG, "enableFeature", "start feature");
                        // start() runs before the move. If it throws, the exception propagates and
                        // the feature stays in the disabled map.
                        foxFeature.start(this);
                        _id2FeatureDisable.TryRemove(featureId, out foxFeature);
                        _id2FeatureEnable.TryAdd(featureId, foxFeature);
                    }
                }
                else if (!_id2FeatureEnable.TryGetValue(featureId, out foxFeature)) //the feature doesn't exist!? 
                {
                    Logger.Instance.Error(TAG, "enableFeature", "Invalid featurId");
                    throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
                }
            }
            else //disable feature
            {
                // The feature is removed from the enabled map before stop() runs, so ticks and
                // routed messages stop reaching it first. The move happens even when the service
                // is stopped.
                if (_id2FeatureEnable.TryRemove(featureId, out foxFeature) && foxFeature != null) //move from enable map to disable map
                {
                    _id2FeatureDisable.TryAdd(featureId, foxFeature);
                    if (this.isStarted())
                    {
                        Logger.Instance.Debug(TAG, "enableFeature", "stop feature");
                        foxFeature.stop();
                    }
                }
                else if (!_id2FeatureDisable.TryGetValue(featureId, out foxFeature)) //the feature doesn't exist!? 
                {
                    Logger.Instance.Error(TAG, "enableFeature", "Invalid featurId");
                    throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
                }
            }
        }

        /// <summary>
        /// whether the feature is enable
        /// </summary>
        public bool isFeatureEnabled(int featureId)
        {
            Logger.Instance.Debug(TAG, "isFeatureEnabled");
            FoxFeature foxFeature = null;
            // The disabled map is checked first. An id in neither map throws
            // ERROR_INVALID_PARAMETER instead of returning false.
            if (_id2FeatureDisable.TryGetValue(featureId, out foxFeature) && foxFeature != null)
            {
                return false;
            }
            else if (_id2FeatureEnable.TryGetValue(featureId, out foxFeature) && foxFeature != null)
            {
                return true;
            }
            throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
        }

        /// <summary>
        ///  whether the bluetooth is enable
        /// </summary>
        public bool isBluetoothEnabled()
        {
            return FoxToolInterop.IsBthEnabled();
        }
        /// <summary>
        /// enalbe/disable bluetooth
        ///not support,3.2
        /// </summary>
        public void enableBluetooth(bool bEnable)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// get the local BT mac address
        /// 
        /// 
        /// </summary>
        public String getLocalBtMac()
        {
            StringBuilder btmac = new StringBuilder(30);
            FoxToolInterop.GetBthAddress(btmac);
            String btmacstring = btmac.ToString();
            if (btmacstring == null)
            {
                return null;
            }
            // Always returned in upper case, whatever case the native call writes.
            return btmacstring.ToUpper();
        }
        #endregion

        #region implement FoxEventHub
        /// <summary>
        /// If you wanna postmessage to anther device.
        /// </summary> 
        /// <param name="peerBtMac">
        /// It represent a remote PC which has connect with current PC already.
        /// It should be a bt mac address. eg, \"00:0b:4f:04:7e:9d\"
        /// </param>
        /// <param name="featureId">
        /// 	the id of the feature. The application of fox is that it runs on diverse
        /// 	devices owned by the same owner. It implements its unique features
        /// 	on the service. When it adds a feature to the sevices, it gets a feature
        /// 	id. With this id, the application on other device can send request
        /// 	to this feature.
        /// </param>
        /// <param name="type">
        /// 	the type of the message.
        /// </param> 
        /// <param name="content">
        /// 	the content of the message
        /// </param>
        /// <returns>
        /// post the message successed or not.
        /// </returns>
        public int postMessage(String peerBtMac, int featureId, int type, byte[] content)
        {
            ICollection<FoxSocket> sockets = new List<FoxSocket>();

            // A null MAC broadcasts to every mapped socket and returns NO_ERROR even when none are
            // mapped. A unicast to an unmapped MAC returns ERROR_DEVICE_NOT_CONNECT.
            if (peerBtMac == null)  //broadcast message to all Socket
            {
                Logger.Instance.Info(TAG, "postMessage", "broadcast msg to all devices");
                sockets = _btMac2Socket.Values;
            }
            else // which socket should be invoke
            {
                Logger.Instance.Debug(TAG, "postMessage", "postMessage to {0}, type = {1}", peerBtMac, type);
                FoxSocket foxSocket = null;
                if (_btMac2Socket.TryGetValue(peerBtMac, out foxSocket) && foxSocket != null)
                {
                    sockets.Add(foxSocket);
                }
                else
                {
                    Logger.Instance.Warn(TAG, "postMessage", "Can not find the socket. device does not connect");
                    return FoxEventHub.ERROR_DEVICE_NOT_CONNECT;
                }
            }
            //foreach Socket
            foreach (FoxSocket foxSocket in sockets)
            {
                // One Message per socket, so no instance is shared between socket queues.
                Message msg = new Message(type, featureId, content);
                // Only queues the message, so NO_ERROR does not mean it was delivered.
                foxSocket.queueMessage(msg);
            }
            return FoxEventHub.NO_ERROR;
        }

        /// <summary>
        /// notify local User
        /// </summary>
        /// <param name="featureId"></param>
        /// <param name="type"></param>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public void fireLocalEvent(int featureId, int type, object parameter)
        {
            Logger.Instance.Debug(TAG, "fireLocalEvent");
            // Exceptions are logged, not thrown, so callers such as start, createDevice and the
            // tick thread continue. One throwing listener skips the remaining listeners and the
            // event for that call.
            try
            {
                // Iterates a copy, taken under the list's lock, so a listener may add or remove
                // listeners inside its callback.
                FoxServiceListener[] listeners;
                lock (_listeners)
                {
                    listeners = this._listeners.ToArray();
                }
                foreach (FoxServiceListener listener in listeners)
                {
                    listener.onFoxServiceEvent(featureId, type, parameter);
                }
                //java compatible
                if (this.FoxServiceEventHandler != null)
                {
                    this.FoxServiceEventHandler(featureId, type, parameter);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(TAG, "fireLocalEvent", "fireLocalEvent ==> Receive Exception. {0}", e.Message);
            }
        }
        #endregion
        #region implement FoxSocketListener

        /// <summary>
        /// Socket callback registered by addFoxSocket. Routing and its exception handling are in
        /// fireNewMessage.
        /// </summary>
        public void onMessage(FoxSocket sender, Message msg)
        {
            String btMac = sender.getAddress();
            Logger.Instance.Debug(TAG, "onMessage", "Receive Msg from {0}, featurId = {1}, type = {2}", btMac, msg.AppId, msg.Type);
            this.fireNewMessage(btMac, msg);
        }

        public void onClose(FoxSocket sender)
        {
            String btMac = sender.getAddress();
            Logger.Instance.Debug(TAG, "onClose", "btMac = {0}", btMac);
            FoxSocket foxSocket = null;
            // Drops the socket mapped for this MAC. The device stays in _btMac2Device, so the next
            // tick pass tries to reconnect.
            this._btMac2Socket.TryRemove(btMac, out foxSocket);
            FoxDeviceImpl foxDeviceImpl = null;
            if (_btMac2Device.TryGetValue(btMac, out foxDeviceImpl) && foxDeviceImpl != null)
            {
                fireDeviceStateChanged(foxDeviceImpl, FoxDevice.STATUS_DISCONNECTED);
            }
            else
            {
                Logger.Instance.Warn(TAG, "onClose", "Device already destroyed");
            }
        }

        public void onSendMsgFailed(FoxSocket sender, Message msg)
        {
            Logger.Instance.Warn(TAG, "onSendMsgFailed");
        }

        public void onNewSocket(FoxSocket newSocket)
        {
            String btMac = newSocket.getAddress();
            Logger.Instance.Debug(TAG, "onNewSocket", " btMac={0}", btMac);
            //already has a socket from same device. Close the new one
            FoxSocket foxSocket = null;
            // For a duplicate link, both the new and the old socket are closed and the mapping
            // dropped. The peer may have lost the old link's messages while it still looked
            // connected, so the tick thread builds a fresh link on a later pass.
            if (_btMac2Socket.TryGetValue(btMac, out foxSocket) && foxSocket != null)
            {
                Logger.Instance.Warn(TAG, "onNewSocket", "Socket has existed");
                newSocket.close();
                //bug 1844.     开器过程中关器。此时启动client 连接server，可能server已经关闭auto开启状态，这件socket上的消息已经全部丢失。这样造成连接存在的假象
                //workarround: 连接上同样的设备，关闭旧的连接，重连一次。
                Logger.Instance.Warn(TAG, "Close old socket.Then try connect again. Maybe status wrong. This is a work around. bug 1844");
                foxSocket.close();
                this.onClose(foxSocket);

                return;
            }
            //the device was destroyed.   maybe the listener.onnewsocket is too log(misc is heavy)
            FoxDeviceImpl foxDeviceImpl = null;
            // The device must already exist. Links from MACs never passed to createDevice, or
            // already destroyed, are closed. addFoxSocket is the atomic check, so a socket the
            // tick thread mapped meanwhile wins.
            if (_btMac2Device.TryGetValue(btMac, out foxDeviceImpl) && foxDeviceImpl != null
                  && this.addFoxSocket(newSocket)) //the Device has alread destroyed and removed   bug 1855 导致应用不能反复连接测试
            {
                fireDeviceStateChanged(foxDeviceImpl, FoxDevice.STATUS_CONNECTED);
                // PLATFORM_AGREE_CONNECT makes the connecting side report CONNECTED as well; see
                // fireNewMessage.
                this.postMessage(btMac, Common.FoxService.FEATURE_FOXSERVICE, PLATFORM_AGREE_CONNECT, null);
            }
            else
            {
                Logger.Instance.Warn(TAG, "onNewSocket", "device doesn't create yet.");
                newSocket.close();
            }
        }
        #endregion
        #region Tick Thread
        /// <summary>
        /// Tick Thread.  called in Timer.    only one thread.   no need add lock.
        /// 1. create FoxSocket
        /// 2. notify feature tick()
        /// </summary>
        private void tickThreadProc(Object p)
        {
            // Each pass sleeps, reports Bluetooth on/off changes, connects or heartbeats each
            // device, then ticks the features. Any exception, including the interrupt from stop(),
            // ends the thread.
            TickThreadState threadState = (TickThreadState)p;
            //invoke timerTask 
            bool btState = false;   //记录上次监听状态。发生变化是，产生变化事件
            try
            {
                while (!threadState.shouldExit())
                {
                    Random random = new Random();
                    // Waits 4000 to 7999 ms, because Next's upper bound is exclusive. This wait is
                    // also how long a peer has to answer a heartbeat.
                    Thread.Sleep(random.Next(4000, 8000));
                    bool curState = FoxToolInterop.IsBthEnabled();
                    // btState starts false. If Bluetooth is on, the first pass reports true; if it
                    // stays off, nothing is reported.
                    if (curState != btState)
                    {
                        this.fireLocalEvent(Common.FoxService.FEATURE_FOXSERVICE, CommonEvent.NOTIFY_BLUETOOTH_STATUS, curState);
                    }
                    btState = curState;

                    //try to create FoxSocket
                    tryCreateBtSocket(threadState);

                    //inform feature
                    this.CallFeatureAction(FeatureAction.ONTICK, null, 0);
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Warn(TAG, "tickThreadProc", e.Message);
            }
        }

        private void tryCreateBtSocket(TickThreadState threadState)
        {
            //traverle all Device to see whether socket had create
            foreach (String btMac in _btMac2Device.Keys)
            {
                if (threadState.shouldExit())  //ensure not block wait for thread exit.
                {
                    return;
                }

                FoxSocket foxSocket = null;
                _btMac2Socket.TryGetValue(btMac, out foxSocket);
                if (foxSocket == null)  //we need create a new FoxSocket for it
                {
                    Logger.Instance.Debug(TAG, "tryCreateBtSocket", "create new bt socket");
                    // Connects to the peer's server under the same MESSAGER_UUID that this side's
                    // server listens on.
                    BluetoothSocket btSocket = new BluetoothSocket(btMac, MESSAGER_UUID);
                    //try to Connect to FoxServer
                    if (btSocket.connect())
                    {
                        Logger.Instance.Debug(TAG, "tryCreateBtSocket", "add a new socket");
                        FoxDeviceImpl foxDeviceImpl = null;
                        _btMac2Device.TryGetValue(btMac, out foxDeviceImpl);
                        // connect() may have taken a while, so the checks are repeated:
                        // onNewSocket may have mapped an incoming socket for this MAC meanwhile.
                        // This side reports CONNECTED only when the peer's PLATFORM_AGREE_CONNECT
                        // arrives, not here.
                        if (foxDeviceImpl != null                       //device deestroyed
                           && threadState.shouldExit() == false         //service has stopped
                           && this.addFoxSocket(btSocket)) //addava socket to map
                        {
                            Logger.Instance.Debug(TAG, "tryCreateBtSocket", "add a socket to map");
                        }
                        else        //Another thread has added a socket. close this.
                        {
                            Logger.Instance.Warn(TAG, "tryCreateBtSocket", "Socket has existed or device has destoryed. close it");
                            btSocket.close();
                        }
                    }
                }
                else                           //already had a socket
                {
                    // Any message received since the last pass counts as alive. The flag is
                    // cleared and a request sent; the peer's PLATFORM_RESPONSE_HEARTBEAT must set
                    // it again before the next pass.
                    if (foxSocket.isReceivedMsgFlag())  //Msg communication = heartbeat
                    {
                        //reset the recv flag
                        foxSocket.resetReceivedMsgFlag();
                        //post heartbeat request
                        this.postMessage(btMac, Common.FoxService.FEATURE_FOXSERVICE, PLATFORM_REQUEST_HEARTBEAT, null);
                    }
                    else //didn't revieve message for a long time,  so close this socket
                    {
                        Logger.Instance.Warn(TAG, "tryCreateBtSocket", "didn't recieve msg for a long time. so close socket");
                        // onClose drops the mapping and reports DISCONNECTED. The device stays, so
                        // a later pass reconnects.
                        foxSocket.close();
                        //remove it
                        this.onClose(foxSocket);
                    }
                }
            }//foreach btMac
        }

        /// <summary>
        /// Applies one action to each enabled feature in turn. foxDevice and connected are used
        /// only for ONDEVICECONNECTION; callers pass null and 0 otherwise.
        /// </summary>
        private void CallFeatureAction(FeatureAction action, FoxDeviceImpl foxDevice, int connected)
        {
            foreach (FoxFeature feature in _id2FeatureEnable.Values)
            {
                if (action == FeatureAction.ONTICK)
                {
                    feature.onTick();
                }
                else if (action == FeatureAction.ONDEVICECONNECTION)
                {
                    feature.onDeviceStateChanged(foxDevice, connected);
                }
                else if (action == FeatureAction.STOP)
                {
                    feature.stop();
                }
                else
                {
                    Logger.Instance.Error(TAG, "CallFeatureAction", "unknown action");
                }
            }
        }
        #endregion

        #region private method

        /// <summary>
        /// Tells the device first, then every enabled feature. A null device throws on fireState,
        /// which is logged, so no feature is told.
        /// </summary>
        private void fireDeviceStateChanged(FoxDeviceImpl foxDevice, int connected)
        {
            try
            {
                foxDevice.fireState(connected);
                this.CallFeatureAction(FeatureAction.ONDEVICECONNECTION, foxDevice, connected);
            }
            catch (Exception e)
            {
                Logger.Instance.Error(TAG, "fireDeviceStateChanged ", "Receive Exception. {0}", e.Message);
            }
        }

        /// <summary>
        /// Routes by msg.AppId in this order: FEATURE_FOXSERVICE control, then the device id, then
        /// enabled features. A feature with either of those two ids never receives messages.
        /// Messages for missing devices or disabled features are logged and dropped.
        /// </summary>
        private void fireNewMessage(String btMac, Message msg)
        {
            try
            {
                FoxDeviceImpl foxDeviceImpl = null;
                _btMac2Device.TryGetValue(btMac, out foxDeviceImpl);
                //is FoxService Message
                if (msg.AppId == Common.FoxService.FEATURE_FOXSERVICE)
                {
                    // Sent by the accepting side in onNewSocket; the connecting side reports
                    // CONNECTED only here.
                    if (msg.Type == PLATFORM_AGREE_CONNECT)
                    {
                        Logger.Instance.Debug(TAG, "fireNewMessage", "agree");
                        this.fireDeviceStateChanged(foxDeviceImpl, FoxDevice.STATUS_CONNECTED);
                    }
                    else if (msg.Type == PLATFORM_REQUEST_HEARTBEAT)
                    {
                        // Answered on the same link, which sets the requester's received flag.
                        this.postMessage(btMac, Common.FoxService.FEATURE_FOXSERVICE, PLATFORM_RESPONSE_HEARTBEAT, null);
                    }
                    else if (msg.Type == PLATFORM_RESPONSE_HEARTBEAT)
                    {
                        //only need difference message type,  no need do antything
                    }
                    // default: just ignore unknown FoxService message
                }
                else if (msg.AppId == FoxDeviceImpl.getId()) //Device message
                {
                    if (foxDeviceImpl != null)
                    {
                        foxDeviceImpl.fireMessage(msg.Type, msg.Content);
                    }
                    else
                    {
                        Logger.Instance.Error(TAG, "fireNewMessage", "can not find FoxDevice. btMac={0}", btMac);
                    }
                }
                else   //Feature message 
                {
                    //just find the feature and fire it!
                    FoxFeature foxFeature = null;
                    if (_id2FeatureEnable.TryGetValue(msg.AppId, out foxFeature)
                        && foxFeature != null && foxDeviceImpl != null)
                    {
                        foxFeature.onMessage(foxDeviceImpl, msg.Type, msg.Content);
                    }
                    else
                    {
                        Logger.Instance.Error(TAG, "fireNewMessage", "feature doesn't enable. FeatureId = {0}. or there is no device", msg.AppId);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(TAG, "fireNewMessage", "Receive Exception. {0}", e.Message);
            }
        }

        /// <summary>
        /// The check and insert share _lockObject with createDevice, so an incoming and an outgoing
        /// socket for one MAC cannot both be mapped. The loser gets false and its caller closes it.
        /// The listener is set before the threads start so no early message is missed.
        /// </summary>
        private bool addFoxSocket(FoxSocket foxSocket)
        {
            bool addNew = false;
            lock (_lockObject)
            {
                if (!_btMac2Socket.ContainsKey(foxSocket.getAddress()))
                {
                    _btMac2Socket.TryAdd(foxSocket.getAddress(), foxSocket);

                    foxSocket.setMessageListener(this);

                    foxSocket.startReadWriteThreads();
                    addNew = true;
                }
            }
            return addNew;
        }
        #endregion

        /// <summary>
        /// Each start() creates a new one, so a thread from an earlier start keeps its own flag
        /// after stop().
        /// </summary>
        private class TickThreadState
        {
            private bool _exitFlag = false;
            public void exit()
            {
                _exitFlag = true;
            }
            public bool shouldExit()
            {
                return _exitFlag;
            }
        }
        private enum FeatureAction
        {
            ONTICK,
            ONDEVICECONNECTION,
            STOP
        }


        #region implement java
        /// <summary>
        /// Event alternative to FoxServiceListener, raised in fireLocalEvent with the same feature
        /// id, event type and argument.
        /// </summary>
        public event Action<int /* featureId */, int /* eventType */, object /*arg */> FoxServiceEventHandler;
        #endregion
        #region private Method
        /// <summary>
        /// Control message types sent with AppId FEATURE_FOXSERVICE. Both ends must use the same
        /// values.
        /// </summary>
        private readonly int PLATFORM_AGREE_CONNECT = 1;
        private readonly int PLATFORM_REQUEST_HEARTBEAT = 2;
        private readonly int PLATFORM_RESPONSE_HEARTBEAT = 3;
        private BluetoothAutoPairing _bluetoothAutoPairing = new BluetoothAutoPairing();

        private bool IsValidMacAddess(String mac)
        {
            // Accepts exactly six colon-separated hex pairs in either case, e.g.
            // 00:0b:4f:04:7e:9d. A dash-separated or bare 12-digit form fails, and Regex.IsMatch
            // throws on null.
            Regex regex = new Regex("^([0-9a-fA-F]{2})((:[0-9a-fA-F]{2}){5})$");
            return regex.IsMatch(mac);
        }
        #endregion
        #region temporary method
        /// <summary>
        /// Returns null for an unknown MAC instead of throwing, unlike destroyDevice.
        /// </summary>
        public FoxDeviceImpl getDevice(String btMac)
        {
            FoxDeviceImpl foxDeviceImpl = null;
            _btMac2Device.TryGetValue(btMac, out foxDeviceImpl);
            return foxDeviceImpl;
        }
        #endregion
    }
}
