/*
 * Holds the user-facing strings as nested static classes of constants, grouped by where they
 * appear: common text, the menu and the dialogs. Being const, each value is copied into the code
 * that uses it when that code is compiled, so a changed string needs its users rebuilt.
 * ConnectionRequest and ConnectionRefused are composite format strings whose {0} callers fill with
 * string.Format.
 */
namespace Connect2.Resource
{
    /// <summary>
    /// The program's display strings.
    /// </summary>
    public static class Text
    {
        public static class Common
        {
            public const string AppName = "Connect2";
            public const string NoHotspotNoLAN = "No network is available: the hotspot cannot start without a wired network.";
        }

        public static class Menu
        {
            /// <summary>
            /// Menus adds this as the Name of the flyout's one MenuItem.
            /// </summary>
            public const string FileTransfer = "File transfer";
            public const string Quit = "Quit";
        }

        public static class Dialog
        {
            public const string OK = "OK";
            public const string Cancel = "Cancel";
            public const string Disconnect = "Disconnect";
            /// <summary>
            /// DisconnectDialog's message; the dialog's checkbox shows RemoveTrustDevice below it.
            /// </summary>
            public const string DisconnectMessage = "Disconnect from the device?";
            public const string RemoveTrustDevice = "Also remove it from the trusted devices";
            /// <summary>
            /// {0} is the device that asks.
            /// </summary>
            public const string ConnectionRequest = "{0} asks to connect.";
            public const string Accept = "Accept";
            public const string Refuse = "Refuse";
            /// <summary>
            /// {0} is the refusing message.
            /// </summary>
            public const string ConnectionRefused = "The connection was refused: {0}";
            public const string BrowseTimeOutMessage = "The device did not answer in time.";
            /// <summary>
            /// RecoverFailedDialog shows this with a single OK button.
            /// </summary>
            public const string RecoverFailed = "The hotspot could not be restored.";
        }
    }
}
