/*
 * Contract for a pluggable feature that its host drives through start/stop, ticks, peer messages,
 * user actions, state queries and device connection changes.
 */
using Com.Evritra.Fox.Common;
using Com.Evritra.Fox.Listener;
using Com.Evritra.Fox.Service;
using System.Runtime.CompilerServices;

namespace Com.Evritra.Fox.Feature
{
    interface FoxFeature
    {
        void start(FoxEventHub foxEventHub);

        void stop();

        int getId();

        void onTick();

        void onMessage(FoxDeviceImpl foxDevice, int type, byte[] content);

        void onUserAction(int type, params object[] parameter);

        object onQueryState(int type);

        void onDeviceStateChanged(FoxDeviceImpl foxDevice, int connected);
    }
}
