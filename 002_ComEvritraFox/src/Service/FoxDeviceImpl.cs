/*
 * Represents one device, keyed by a MAC address string, to callers that send it messages and watch
 * its state. Outgoing messages go through the shared FoxEventHub, tagged with a fixed device id.
 * Incoming connection changes, messages and device events reach the object through its fire and
 * set methods, which callers outside it invoke. Each notification goes first to a snapshot of the
 * registered listeners and then to the matching C# event. The hotspot and cellular flags start at
 * -1 and only the value 0 reads as true.
 */
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Feature;
using Com.Evritra.Fox.Sdk;
using System;
using System.Collections.Generic;

namespace Com.Evritra.Fox.Service
{
	internal class FoxDeviceImpl : FoxDevice
	{
		private static readonly string TAG = "FoxDevice";

		/// <summary>
		/// Shared by every instance; it is sent with each message and returned by getId.
		/// </summary>
		private static readonly int FOXDEVICE_ID = 1024;

		private List<FoxDeviceListener> _listeners = new List<FoxDeviceListener>();

		private string _macAddress;

		private bool _isConnected;

		/// <summary>
		/// Stays -1 until setSupportHotspot runs; -1 and every nonzero value both read as not
		/// supported.
		/// </summary>
		private int _supportHotspot = -1;

		private int _isCellularOpen = -1;

		private FoxEventHub _foxEventHub;

        public event Action<FoxDevice, int> StateChangedHandler;

        public event Action<FoxDevice, int, byte[]> MessageHandler;

        public event Action<FoxDevice, int, object> DeviceEventHandler;

        private string _hotspotName;

        public FoxDeviceImpl(string btMac, FoxEventHub foxEventHub, bool connected)
		{
			this._macAddress = btMac;
			this._foxEventHub = foxEventHub;
			this._isConnected = connected;
		}

		public string getMacAddress()
		{
			return this._macAddress;
		}

		public bool isConnected()
		{
			return this._isConnected;
		}

		public int postMessage(int type, byte[] message)
		{
			// A null message is logged with length 0.
			Logger.Instance.Info(FoxDeviceImpl.TAG, "postMessage", "type = {0}, Len = {1}", type, (message == null) ? 0 : message.Length);
			if (!this.isConnected())
			{
				Logger.Instance.Info(FoxDeviceImpl.TAG, "postMessage", "Device not connected");
				// The hub is never called in that case.
				return FoxEventHub.ERROR_DEVICE_NOT_CONNECT;
			}
			// The hub's status code is returned unchanged.
			return this._foxEventHub.postMessage(this._macAddress, FoxDeviceImpl.FOXDEVICE_ID, type, message);
		}

		public void addListener(FoxDeviceListener listener)
		{
			Logger.Instance.Debug(FoxDeviceImpl.TAG, "addListener");
			if (listener == null)
			{
				Logger.Instance.Warn(FoxDeviceImpl.TAG, "addListener", "listener is null");
				throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
			}
			// copyListeners takes the same lock, so a snapshot never sees a half-finished add.
			lock (this._listeners)
			{
				// A duplicate is ignored with only a warning, so a listener is notified at most
				// once per event.
				if (this._listeners.Contains(listener))
				{
					Logger.Instance.Warn(FoxDeviceImpl.TAG, "addListener", "listener has already existed");
					return;
				}
				else
				{
					Logger.Instance.Debug(FoxDeviceImpl.TAG, "addListener", "add a new listener");
					this._listeners.Add(listener);
				}
			}
		}

		public void removeListener(FoxDeviceListener listener)
		{
			Logger.Instance.Debug(FoxDeviceImpl.TAG, "removeListener");
			if (listener == null)
			{
				Logger.Instance.Warn(FoxDeviceImpl.TAG, "removeListener", "listener is null");
				throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
			}
			lock (this._listeners)
			{
				// Unlike addListener, an unknown listener is rejected with an exception.
				if (this._listeners.Contains(listener))
				{
					Logger.Instance.Debug(FoxDeviceImpl.TAG, "removeListener", "remove a listener");
					this._listeners.Remove(listener);
				}
				else
				{
					Logger.Instance.Warn(FoxDeviceImpl.TAG, "removeListener", "lisnener never be added.");
					throw new FoxException(FoxError.ERROR_INVALID_PARAMETER);
				}
			}
		}

		public static int getId()
		{
			return FoxDeviceImpl.FOXDEVICE_ID;
		}

		public void fireMessage(int type, byte[] content)
		{
			Logger.Instance.Debug(FoxDeviceImpl.TAG, "fireMessage");
            // Iterating a snapshot lets a listener add or remove listeners inside its callback
            // without changing the list being enumerated.
            foreach (var listener in this.copyListeners())
            {
                listener.onMessage(this, type, content);
            }

            if (this.MessageHandler != null)
            {
                this.MessageHandler(this, type, content);
            }
		}

		public void fireState(int connected)
		{
			Logger.Instance.Debug(FoxDeviceImpl.TAG, "fireState");
			// Any nonzero value counts as connected, and repeated values are dropped. For example,
			// fireState(2) while disconnected sets the flag and passes 2 to listeners, and a later
			// fireState(1) does nothing.
			bool nowConnected = connected != 0;
			if (nowConnected == this._isConnected)
			{
				return;
			}
			this._isConnected = nowConnected;

            foreach (var listener in this.copyListeners())
            {
                listener.onStateChanged(this, connected);
            }

            if (this.StateChangedHandler != null)
            {
                this.StateChangedHandler(this, connected);
            }
		}

		public bool isSupportHotspot()
		{
			// A stored 0 still gives false while disconnected.
			return this.isConnected() && this._supportHotspot == 0;
		}

		public bool isCellularOpen()
		{
			return this.isConnected() && this._isCellularOpen == 0;
		}

		public string getHotspotName()
		{
			// isSupportHotspot already requires a connection, so a stored name is hidden whenever
			// the device is disconnected or the flag is not 0.
			if (!this.isConnected() || !this.isSupportHotspot())
			{
				return null;
			}
			return this._hotspotName;
		}

		public void setSupportHotspot(int support)
		{
			// The event fires only on change; going from -1 to 5 raises DEVICE_SUPPORT_HOTSPOT
			// with false.
			if (support != this._supportHotspot)
			{
				this._supportHotspot = support;
				this.fireSupportHotspotEvent();
			}
		}

		public void setCellularOpen(int open)
		{
			if (open != this._isCellularOpen)
			{
				this._isCellularOpen = open;
				this.fireCellularOpenEvent();
			}
		}

		public void setHotspotName(string name)
		{
			// Stored silently, with no event; it is only visible through getHotspotName.
			this._hotspotName = name;
		}

		/// <summary>
		/// The event type and parameter are passed through unchanged.
		/// </summary>
		public void fireHandoffEvent(int eventType, object parameter)
		{
            foreach (var listener in this.copyListeners())
            {
                listener.onDeviceEvent(this, eventType, parameter);
            }

            if (this.DeviceEventHandler != null)
            {
                this.DeviceEventHandler(this, eventType, parameter);
            }
		}

		private void fireSupportHotspotEvent()
		{
            foreach (var listener in this.copyListeners())
            {
                // DEVICE_SUPPORT_HOTSPOT carries a bool that is true when hotspot is supported.
                // DEVICE_CELLULAR_OPEN is used the same way.
                listener.onDeviceEvent(this, FoxEvent.DEVICE_SUPPORT_HOTSPOT, (this._supportHotspot == 0));
            }

            if (this.DeviceEventHandler != null)
            {
                this.DeviceEventHandler(this, FoxEvent.DEVICE_SUPPORT_HOTSPOT, (this._supportHotspot == 0));
            }
		}

		private void fireCellularOpenEvent()
		{
            foreach (var listener in this.copyListeners())
            {
                listener.onDeviceEvent(this, FoxEvent.DEVICE_CELLULAR_OPEN, (this._isCellularOpen == 0));
            }

            if (this.DeviceEventHandler != null)
            {
                this.DeviceEventHandler(this, FoxEvent.DEVICE_CELLULAR_OPEN, (this._isCellularOpen == 0));
            }
		}

		private FoxDeviceListener[] copyListeners()
		{
			lock (this._listeners)
			{
				// The array is a separate copy, so callers can loop over it after the lock is
				// released.
				return this._listeners.ToArray();
			}
		}
	}
}
