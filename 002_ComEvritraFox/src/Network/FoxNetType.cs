/*
 * Explicit numeric codes for device kinds (10 to 12) and for hotspot and hand-off message types (5
 * to 9).
 */
using Com.Evritra.Fox.Common;

namespace Com.Evritra.Fox.Network
{
    public enum DeviceType
    {
        Phone = 10,
        Tablet = 11,
        PC = 12
    }

    public enum MessageType
    {
        MSG_PUSH_HOTSPOT = 5,
        MSG_ASK_HOTSPOT = 6,
        MSG_TEACH_HOTSPOT = 7,
        MSG_CLOSE_HOTSPOT = 8,
        MSG_PUSH_HAND_OFF_URL = 9
    }
}
