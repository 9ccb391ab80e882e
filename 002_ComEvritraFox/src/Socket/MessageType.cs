/*
 * Socket-level message kinds, with implicit values from Others=0 to HEART_BEAT=7.
 */
namespace Com.Evritra.Fox.Socket
{
    internal enum MessageType
    {
        Others,
        AuthenticationRequest,
		AuthenticationResponseAgree,
		AuthenticationResponseReject,
		CONNECTION_DEVICE_ID,
		REMOVE_FROM_DATABASE,
		ALREADY_REMOVED,
		HEART_BEAT
    }
}
