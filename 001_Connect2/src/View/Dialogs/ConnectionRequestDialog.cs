/*
 * Asks the user to accept or refuse a device's connection. The base constructor gets an empty
 * message, and setting RequestDevice fills the message from the ConnectionRequest format with the
 * device's name.
 */
using Connect2.Resource;
using Shareit.Foundation.Data;

namespace Connect2.View.Dialogs
{
    /// <summary>
    /// A device asks to connect; true when accepted.
    /// </summary>
    public class ConnectionRequestDialog : NotificationDialog
    {
        private DeviceWapper _requestDevice;

        public ConnectionRequestDialog() : base(string.Empty)
        {
            AddButton(Text.Dialog.Accept, true);
            AddButton(Text.Dialog.Refuse, false);
        }

        public DeviceWapper RequestDevice
        {
            get { return _requestDevice; }
            set
            {
                _requestDevice = value;
                // A null device gives the message with an empty name rather than throwing.
                MessageText.Text = string.Format(Text.Dialog.ConnectionRequest, value == null ? string.Empty : value.Name);
            }
        }
    }
}
