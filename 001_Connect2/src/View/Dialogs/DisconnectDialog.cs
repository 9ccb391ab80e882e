using System.Windows.Controls;
using Connect2.Resource;

namespace Connect2.View.Dialogs
{
    /// <summary>
    /// Asks to disconnect; true when confirmed.
    /// </summary>
    public class DisconnectDialog : NotificationDialog
    {
        private readonly CheckBox _removeTrustDevice = new CheckBox { Content = Text.Dialog.RemoveTrustDevice };

        public DisconnectDialog() : base(Text.Dialog.DisconnectMessage)
        {
            Body.Children.Insert(1, _removeTrustDevice);
            AddButton(Text.Dialog.Disconnect, true);
            AddButton(Text.Dialog.Cancel, false);
        }

        /// <summary>
        /// Whether the user also chose to remove the device from the trusted ones.
        /// </summary>
        public bool IsRemoveTrustDevice
        {
            get { return _removeTrustDevice.IsChecked == true; }
        }
    }
}
