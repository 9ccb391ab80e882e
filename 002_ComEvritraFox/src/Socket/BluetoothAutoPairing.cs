namespace Com.Evritra.Fox.Socket
{
    /// <summary>
    /// Held by the service manager; pairing itself is left to the system.
    /// </summary>
    internal class BluetoothAutoPairing
    {
    }
}
